/*
 * Runs the program's Main end to end from xUnit. A fresh temp folder gets a copy of the template
 * bitmap and three 30x30 test pictures, and the current directory is switched to it. A WinForms
 * timer then answers the file dialogs Main opens, matching them by title, while Main runs
 * synchronously on the test thread. One fact checks that each picture's block lands in its
 * rectangle of the saved sheet while other pixels still match the template. A theory cancels one
 * dialog and checks that nothing is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace KakudaiFace.Tests
{
    public class ProgramTest
    {
        // Answers each dialog, told apart by its title (a null file name cancels it), once it has stood for a second:
        // closing it while Mono still makes its thumbnails deadlocks.
        private static Timer AnswerDialogs(Dictionary<string, string> answers)
        {
            var timer = new Timer { Interval = 100 };
            string waiting = null;
            var since = DateTime.Now;
            timer.Tick += (sender, e) =>
            {
                // The open forms are copied to a list first, because a click can close a form
                // while the loop is still running.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible || !answers.TryGetValue(form.Text, out var fileName)) continue;
                    // A new title restarts the one-second wait, and the return below ends the
                    // whole tick, so each tick handles at most one matching visible form.
                    if (form.Text != waiting) { waiting = form.Text; since = DateTime.Now; }
                    if (DateTime.Now - since < TimeSpan.FromSeconds(1)) return;
                    // Removing the title means each dialog is answered at most once, even if it is
                    // still visible on a later tick.
                    answers.Remove(form.Text);
                    var controls = All(form).ToList();
                    // The name box is taken to be the first combo box whose text ends in ".png";
                    // if none does, First throws inside the tick.
                    if (fileName != null) controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".png")).Text = fileName;
                    controls.OfType<Button>().First(b => fileName == null ? b.Text == "Cancel" : b.Text == "Open" || b.Text == "Save").PerformClick();
                    return;
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Lists the control first, then all its descendants depth-first.
        /// </summary>
        private static IEnumerable<Control> All(Control control) =>
            control.Controls.Cast<Control>().SelectMany(All).Prepend(control);

        /// <summary>
        /// The 10x10 block at (10,10) covers pixels 10 to 19 of the 30x30 image, which is its
        /// middle third.
        /// </summary>
        private static string Picture(string folder, string name, Color background, Color block)
        {
            var path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(30, 30))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(background);
                graphics.FillRectangle(new SolidBrush(block), 10, 10, 10, 10);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private static string Run(string cancelledTitle)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shitaji.bmp"), Path.Combine(folder, "shitaji.bmp"));
            var answers = new Dictionary<string, string>
            {
                { "キャストとしてメインで表示される画像を選択してください。", Picture(folder, "cast.png", Color.Yellow, Color.Red) },
                { "1.50,NEXT で宿帳やキャラクター情報に表示される画像を選択してください。", Picture(folder, "profile.png", Color.Magenta, Color.Lime) },
                { "メッセージ・セリフで表示される画像を選択してください。", Picture(folder, "message.png", Color.Cyan, Color.Blue) },
                { "出来たFace画像を出力します。", Path.Combine(folder, "sheet") },
            };
            // A null entry makes AnswerDialogs press Cancel on the dialog with that title.
            if (cancelledTitle != null) answers[cancelledTitle] = null;
            var workingFolder = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            // Disposing the timer stops its ticks once Main has returned.
            using (AnswerDialogs(answers))
            {
                // Main is non-public and static, so it is found by reflection on the KakudaiFace
                // assembly and invoked with no arguments.
                Type.GetType("KakudaiFace.Program, KakudaiFace").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            Directory.SetCurrentDirectory(workingFolder);
            return folder;
        }

        [Fact]
        public void MainDrawsThePickedPicturesIntoTheTemplateAndSavesThePng()
        {
            var folder = Run(null);

            using (var template = new Bitmap(Path.Combine(folder, "shitaji.bmp")))
            using (var sheet = new Bitmap(Path.Combine(folder, "sheet.png")))
            {
                Assert.Equal(template.Size, sheet.Size);
                var rectangles = new[]
                {
                    (new Rectangle(456, 217, 94, 127), Color.Red),
                    (new Rectangle(0, 0, 74, 94), Color.Lime),
                    (new Rectangle(0, 192, 100, 177), Color.Blue),
                };
                foreach (var (rectangle, block) in rectangles)
                {
                    // For example, the first rectangle's centre is (456 + 94/2, 217 + 127/2),
                    // which is (503, 280) with integer division.
                    var centre = new Point(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2);
                    Assert.Equal(block.ToArgb(), sheet.GetPixel(centre.X, centre.Y).ToArgb());
                    // The pixel two in from each rectangle's top-left corner must still match the
                    // template.
                    Assert.Equal(template.GetPixel(rectangle.X + 2, rectangle.Y + 2).ToArgb(), sheet.GetPixel(rectangle.X + 2, rectangle.Y + 2).ToArgb());
                }
                // (300, 100) lies outside all three rectangles, so it must equal the template
                // there.
                Assert.Equal(template.GetPixel(300, 100).ToArgb(), sheet.GetPixel(300, 100).ToArgb());
            }
        }

        [Theory]
        [InlineData("キャストとしてメインで表示される画像を選択してください。")]
        [InlineData("出来たFace画像を出力します。")]
        public void MainSavesNothingWhenADialogIsCancelled(string title)
        {
            var folder = Run(title);
            // The sheet.png checked in the first test must be absent, and so must a.png.
            Assert.False(File.Exists(Path.Combine(folder, "sheet.png")));
            Assert.False(File.Exists(Path.Combine(folder, "a.png")));
        }
    }
}
