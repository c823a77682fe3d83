/*
 * Checks the menu loop through a Mono child process. Also checks the thumbnail routine Suo
 * in-process on a folder holding two PNGs and a text file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace DownImg.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MenuAsksAgainOnAWrongKeyAndExitsOnZero()
        {
            Helpers.NewCurrentDirectory();
            var process = Helpers.StartProgram("9\n0\n");
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));

            Assert.Equal(0, process.ExitCode);
            // Splitting on the exit entry gives one more piece than its count, so this means the
            // menu was shown twice: before and after the wrong key 9.
            Assert.Equal(2, output.Split(new[] { "[0]：退出" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ScaleAsksForAMissingFolderAgainThenWritesThumbnailsSkippingOtherFiles()
        {
            string dir = Path.Combine(Helpers.NewCurrentDirectory(), "pics");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "wide.png"), Helpers.Picture(1000, 600, Color.Red));
            File.WriteAllBytes(Path.Combine(dir, "narrow.png"), Helpers.Picture(200, 100, Color.Blue));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a picture");

            // "missing" is refused and then "pics" is accepted, both taken relative to the current
            // directory.
            string output = Helpers.Run("missing\npics\n", Program.Suo);

            Assert.Contains("目录不存在！", output);
            Assert.Contains("notes.txt：", output);
            using (Image wide = Image.FromFile(Path.Combine(dir, "th", "wide.png")))
            using (Image narrow = Image.FromFile(Path.Combine(dir, "th", "narrow.png")))
            {
                Assert.Equal(ImageFormat.Jpeg, wide.RawFormat);
                // The thumbnail is written as JPEG even though it is named .png. 1000 × 600 scales
                // to 480 wide, since 600 × 480 / 1000 = 288, while the 200-wide picture keeps its
                // size.
                Assert.Equal(new Size(480, 288), wide.Size);
                Assert.Equal(new Size(200, 100), narrow.Size);
            }
        }
    }
}
