/*
 * Builds a composite image: it loads a template bitmap, asks the user for three images in turn,
 * and scales each into its own fixed rectangle of that template. Each chosen image first has every
 * pixel matching its top-left pixel's color made transparent, so a flat background doesn't cover
 * the template. One open dialog is reused, with only its title and suggested file name changed
 * between steps. Cancelling any dialog returns at once, and the drawing done so far is never
 * saved. The result is written as PNG only after the save dialog is confirmed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace KakudaiFace
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // The relative path resolves against the current working directory, not necessarily
            // the executable's folder.
            var template = new Bitmap("shitaji.bmp");

            var openDialog = new OpenFileDialog
            {
                DefaultExt = ".png",
                Filter = "(*.png)|*.png|(*.bmp)|*.bmp",
                InitialDirectory = ".\\",
                Title = "キャストとしてメインで表示される画像を選択してください。",
                FileName = "a1.png"
            };
            if (openDialog.ShowDialog() != DialogResult.OK) return;
            var castImage = new Bitmap(openDialog.FileName);

            // For example, an image with a white corner loses every white pixel, including any
            // inside the figure itself.
            castImage.MakeTransparent(castImage.GetPixel(0,0));
            var castGraphics = Graphics.FromImage(template);
            castGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // The image is stretched to 94×127 at (456,217) whatever its own size, so its aspect
            // ratio is not kept.
            castGraphics.DrawImage(castImage, 456,217,94,127);
            castGraphics.Dispose();
            castImage.Dispose();

            openDialog.Title = "1.50,NEXT で宿帳やキャラクター情報に表示される画像を選択してください。";
            openDialog.FileName = "a2.png";
            if (openDialog.ShowDialog() != DialogResult.OK) return;

            var profileImage = new Bitmap(openDialog.FileName);

            profileImage.MakeTransparent(profileImage.GetPixel(0,0));

            var profileGraphics = Graphics.FromImage(template);

            profileGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            profileGraphics.DrawImage(profileImage, 0,0, 74,94);

            profileGraphics.Dispose();
            profileImage.Dispose();
            openDialog.Title = "メッセージ・セリフで表示される画像を選択してください。";
            openDialog.FileName = "a3.png";
            if (openDialog.ShowDialog() != DialogResult.OK) return;

            var messageImage = new Bitmap(openDialog.FileName);

            messageImage.MakeTransparent(messageImage.GetPixel(0, 0));

            var messageGraphics = Graphics.FromImage(template);

            messageGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            messageGraphics.DrawImage(messageImage, 0, 192, 100, 177);

            messageGraphics.Dispose();
            messageImage.Dispose();

            var saveDialog = new SaveFileDialog();
            saveDialog.Title = "出来たFace画像を出力します。";
            saveDialog.Filter = "(*.png)|*.png";
            saveDialog.FileName = "a.png";
            saveDialog.AddExtension = true;
            saveDialog.DefaultExt = ".png";
            // Turning these checks off lets the user type a new file name or folder.
            saveDialog.CheckFileExists = false;
            saveDialog.CheckPathExists = false;
            if (saveDialog.ShowDialog() != DialogResult.OK) return;

            template.Save(saveDialog.FileName, ImageFormat.Png);

            openDialog.Dispose();
            saveDialog.Dispose();
        }
    }
}
