/*
 * Test support: fresh working folders, in-memory PNG test pictures, in-process runs of a console
 * routine on scripted input, a Mono child process with scripted input, and a loopback HTTP server
 * that hands out random pictures. Tests run one at a time because NewCurrentDirectory and Run
 * change process-wide state. That state is the current directory and the Console streams, which a
 * test running alongside would disturb.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DownImg.Tests
{
    static class Helpers
    {
        // A new empty folder, made the current directory as a user's shell would.
        public static string NewCurrentDirectory()
        {
            // The N format gives 32 hex digits with no dashes, so each folder name is new.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // StartProgram passes this directory on as the child's working directory.
            Environment.CurrentDirectory = dir;
            return dir;
        }

        public static byte[] Picture(int width, int height, Color color)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                }
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static string Run(string input, Action job)
        {
            StringWriter output = new StringWriter();
            // Console.In and Out stay replaced after the call, and once the scripted lines run
            // out, reads return null.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            job();
            return output.ToString();
        }

        // The built DownImg.exe under Mono, with its output read as UTF-8.
        public static Process StartProgram(string input)
        {
            // The assembly path is quoted so that a folder name with spaces stays one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            // This makes Mono write UTF-8, matching the decoding set above, so the Chinese prompts
            // arrive intact.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            info.WorkingDirectory = Environment.CurrentDirectory;
            Process process = Process.Start(info);
            process.StandardInput.Write(input);
            // Closing stdin lets the program reach end of input after the scripted lines.
            process.StandardInput.Close();
            return process;
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port, and the listener is stopped so the caller
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // Serves one of its pictures, chosen at random, to every GET on 127.0.0.1, as the random-picture API does.
    class Gallery : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public Gallery(params byte[][] pictures)
        {
            // HttpListener prefixes must end in a slash.
            Url = "http://127.0.0.1:" + Helpers.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Random random = new Random();
            new Thread(() =>
            {
                // Close makes GetContext throw; the catch swallows that, and the loop ends because
                // IsListening is then false.
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Next returns 0 up to Length − 1, so any request may get any picture,
                        // repeats included.
                        byte[] picture = pictures[random.Next(pictures.Length)];
                        context.Response.ContentLength64 = picture.Length;
                        context.Response.OutputStream.Write(picture, 0, picture.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
