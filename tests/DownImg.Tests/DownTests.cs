/*
 * Drives the download routine against a local Gallery server. The first test runs it in-process on
 * scripted console text and checks three things: a picture is saved once with a half-size
 * thumbnail, a repeat is reported and skipped, and a reply that isn't a picture is rejected. The
 * second test runs it with no server listening. The third runs it as a Mono child process, which
 * the test polls and then kills.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace DownImg.Tests
{
    public class DownTests
    {
        [Fact]
        public void OnceSavesAPictureWithItsThumbnailThenSkipsItsDuplicateAndAPage()
        {
            // The program writes into img under the current directory, so each test starts from a
            // fresh empty folder.
            string img = Path.Combine(Helpers.NewCurrentDirectory(), "img");
            using (Gallery gallery = new Gallery(Helpers.Picture(960, 540, Color.Green)))
            {
                // An extra "x" line comes before the "y" that the later runs send alone, and the
                // gallery URL follows.
                Helpers.Run("x\ny\n" + gallery.Url + "\n", Program.Down);
                string[] saved = Directory.GetFiles(img);
                Assert.Single(saved);
                using (Image thumbnail = Image.FromFile(Path.Combine(img, "th", Path.GetFileName(saved[0]))))
                {
                    // 960 by 540 becomes a 480-wide thumbnail with the same ratio: 540 × 480 / 960
                    // = 270.
                    Assert.Equal(new Size(480, 270), thumbnail.Size);
                }

                string output = Helpers.Run("y\n" + gallery.Url + "\n", Program.Down);
                Assert.Contains("重复：", output);
                // Fetching the same picture again must leave img exactly as it was.
                Assert.Equal(saved, Directory.GetFiles(img));
            }

            using (Gallery page = new Gallery(Encoding.UTF8.GetBytes("<html>busy</html>")))
            {
                string output = Helpers.Run("y\n" + page.Url + "\n", Program.Down);
                // The HTML reply is reported on a line containing ".jpg：" and adds no second
                // thumbnail.
                Assert.Contains(".jpg：", output);
                Assert.Single(Directory.GetFiles(Path.Combine(img, "th")));
            }
        }

        [Fact]
        public void OnceWithNothingListeningPrintsTheErrorAndSavesNothing()
        {
            string img = Path.Combine(Helpers.NewCurrentDirectory(), "img");
            // The port comes from a listener that has already been stopped, so nothing answers
            // there.
            string url = "http://127.0.0.1:" + Helpers.FreePort() + "/";

            string output = Helpers.Run("y\n" + url + "\n", Program.Down);

            // The line after the last "成功加载" must hold some error text.
            Assert.NotEqual("", output.Substring(output.LastIndexOf("成功加载")).Split('\n')[1].Trim());
            // GetFiles throws if img does not exist, so the run must still create the folder.
            Assert.Empty(Directory.GetFiles(img));
        }

        [Fact]
        public void TenThreadsSaveEachPictureOnceAndReportTheRestAsDuplicates()
        {
            string th = Path.Combine(Helpers.NewCurrentDirectory(), "img", "th");
            using (Gallery gallery = new Gallery(Helpers.Picture(800, 600, Color.Yellow), Helpers.Picture(600, 800, Color.Purple), Encoding.UTF8.GetBytes("<html>busy</html>")))
            {
                Process process = Helpers.StartProgram("1\nn\n" + gallery.Url + "\n");
                bool duplicate = false;
                process.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("重复：")) duplicate = true; };
                process.BeginOutputReadLine();
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 200 ms, for at most 60 s, until a "重复：" line has appeared and th
                // holds exactly two thumbnails.
                while (!(duplicate && Directory.Exists(th) && Directory.GetFiles(th).Length == 2) && watch.Elapsed.TotalSeconds < 60)
                {
                    Thread.Sleep(200);
                }
                // The process must still be running, which shows it does not stop by itself,
                // before it is killed.
                Assert.False(process.HasExited);
                process.Kill();
                process.WaitForExit();

                Assert.True(duplicate);
                // Two distinct pictures give two thumbnails, and the HTML reply adds none.
                Assert.Equal(2, Directory.GetFiles(th).Length);
            }
        }
    }
}
