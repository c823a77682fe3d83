/*
 * A console tool with two modes: it downloads images from a random-image URL into an img folder
 * and drops duplicates by content hash, or it scales every file in a chosen folder. In both modes
 * each new image is also written as a scaled JPEG into a th subfolder. Main reads a menu choice
 * and calls Down or Suo, and both hand each image to ImgHelper.AdjustPhoto. Down fetches files
 * with DownPic and fingerprints them with GetHash. The static list fs holds the hashes seen so far
 * and is shared by every download thread, which locks it before checking and adding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace DownImg
{
    class Program
    {
        /// <summary>
        /// Stateless image-sizing helpers; each method works only on its arguments.
        /// </summary>
        public class ImgHelper
        {
            public static void AdjustPhoto(String path, String fileName, String toFileName, int maxWidth, int maxHeight)
            {
                Image original;
                try
                {
                    original = Image.FromFile(path + "/" + fileName);
                }
                catch (Exception e)
                {//不是图片，跳过
                    Console.WriteLine(fileName + "：" + e.Message);
                    return;
                }

                // The target width is fixed at 480 and the height keeps the aspect ratio, e.g.
                // 1920x1080 gives percent 0.25, neww 480 and newh 270.
                double percent = 480.0 / original.Width;
                int neww = (int)(original.Width * percent);
                int newh = (int)(original.Height * percent);

                // This holds only when the source is narrower than 480, so the image would be
                // enlarged; e.g. 400x300 gives 480x360, and the original is re-saved under the
                // target name without scaling.
                if (original.Width < neww && original.Height < newh)
                {
                    original.Save(path + "/" + toFileName);
                    original.Dispose();
                    return;
                }

                int x, y, ow, oh;
                // A very wide image can round newh to zero, e.g. 1000x1 gives (int)0.48 = 0, which
                // routes it to the width-only branch below.
                if (newh > 0)
                {
                    if (neww > 0)
                    {
                        // The image is first fitted to the width; if the height then overflows, it
                        // is fitted to the height instead and centred horizontally. Otherwise it
                        // is centred vertically. For 1920x1080 → 480x270, oh = 270 equals newh, so
                        // x = y = 0.
                        if (original.Width > neww && original.Height > newh)
                        {//原宽和原高都大于设置值
                            ow = neww;
                            oh = neww * original.Height / original.Width;
                            if (oh > newh)
                            {
                                oh = newh;
                                ow = newh * original.Width / original.Height;
                                x = (neww - ow) / 2;
                                y = 0;
                            }
                            else
                            {
                                x = 0;
                                y = (newh - oh) / 2;
                            }
                        }
                        else if (original.Width > neww)
                        {//仅原宽大于设置值
                            ow = neww;
                            oh = neww * original.Height / original.Width;
                            x = 0;
                            y = (newh - oh) / 2;
                        }
                        else if (original.Height > newh)
                        {//仅原高大于设置值
                            oh = newh;
                            ow = newh * original.Width / original.Height;
                            x = (neww - ow) / 2;
                            y = 0;
                        }
                        else
                        {//原宽高都小于或等于设置值，就按原尺寸
                            // The canvas is larger than the image here, so it is drawn at its own
                            // size and centred, leaving a white border.
                            ow = original.Width;
                            oh = original.Height;
                            x = (neww - ow) / 2;
                            y = (newh - oh) / 2;
                        }
                    }
                    else
                    {//宽未设置，按高缩放
                        if (original.Height > maxHeight)
                        {
                            neww = newh * original.Width / original.Height;
                            x = 0;
                            y = 0;
                            ow = neww; oh = newh;
                        }
                        else
                        {//原图小，不动
                            x = 0;
                            y = 0;
                            ow = original.Width;
                            oh = original.Height;
                            neww = original.Width;
                            newh = original.Height;
                        }
                    }
                }
                else
                {
                    if (original.Width > maxWidth)
                    {
                        newh = neww * original.Height / original.Width;
                        x = 0;
                        y = 0;
                        ow = neww; oh = newh;
                    }
                    else
                    {//原图小，不动
                        x = 0;
                        y = 0;
                        ow = original.Width;
                        oh = original.Height;
                        neww = original.Width;
                        newh = original.Height;
                    }
                }

                // The canvas is neww by newh, and the whole source is drawn into the rectangle (x,
                // y, ow, oh), so any area outside that rectangle stays white.
                Bitmap image = new Bitmap(neww, newh);
                Graphics graphics = Graphics.FromImage(image);

                //设置高质量插值法
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                //设置高质量，低速度呈现平滑程度 
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                //清空画布并以白色背景色填充
                graphics.Clear(Color.White);
                graphics.DrawImage(original, new Rectangle(x, y, ow, oh), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel);

                //以下代码为保存图片时，设置压缩质量     
                System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters();
                long[] qy = new long[1];
                // Only one encoder parameter is set: JPEG quality 80 on a 1–100 scale.
                qy[0] = 80;//设置压缩的比例1-100     
                System.Drawing.Imaging.EncoderParameter eParam = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qy);
                ep.Param[0] = eParam;
                System.Drawing.Imaging.ImageCodecInfo[] arrayICI = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();//获得包含有关内置图像编码解码器的信息的ImageCodecInfo 对象。     
                System.Drawing.Imaging.ImageCodecInfo jpegICIinfo = null;
                for (int x1 = 0; x1 < arrayICI.Length; x1++)
                {
                    // The encoder is chosen by its format description, and the first match ends
                    // the search.
                    if (arrayICI[x1].FormatDescription.Equals("JPEG"))
                    {
                        jpegICIinfo = arrayICI[x1];
                        break;
                    }
                }
                // If no encoder matched, no scaled file is written, but all three objects are
                // still disposed below.
                if (jpegICIinfo != null)
                {
                    image.Save(path + "/" + toFileName, jpegICIinfo, ep);
                }

                image.Dispose();
                original.Dispose();
                graphics.Dispose();
            }

            /// <summary>
            /// Returns a dictionary with "Width" and "Height" keys. An original that fits inside
            /// the spc box is kept at its own size. Otherwise the side with the larger overflow
            /// ratio is pinned to the box and the other side is divided by that ratio; e.g.
            /// 1000x500 into 500x500 gives ratios 2 and 1, so the result is 500 by round(500/2) =
            /// 250.
            /// </summary>
            public static Dictionary<string, int> AdjustSize(int spcWidth, int spcHeight, int orgWidth, int orgHeight)
            {
                Dictionary<string, int> size = new Dictionary<string, int>();
                if (orgWidth <= spcWidth && orgHeight <= spcHeight)
                {
                    size["Width"] = orgWidth;
                    size["Height"] = orgHeight;
                }
                else
                {
                    float increaseRateW = (float)orgWidth / spcWidth;
                    float increaseRateH = (float)orgHeight / spcHeight;

                    if (increaseRateW > increaseRateH)
                    {
                        size["Width"] = spcWidth;
                        size["Height"] = (int)(increaseRateW >= 1 ? Math.Round(orgHeight / increaseRateW) : Math.Round(orgHeight * increaseRateW));
                    }
                    else if (increaseRateW < increaseRateH)
                    {
                        size["Height"] = spcHeight;
                        size["Width"] = (int)(increaseRateH >= 1 ? Math.Round(orgWidth / increaseRateH) : Math.Round(orgWidth * increaseRateH));

                    }
                    else
                    {
                        // Equal ratios mean the aspect ratio already matches the box, so both
                        // sides take the box size.
                        size["Width"] = spcWidth;
                        size["Height"] = spcHeight;
                    }
                }

                return size;

            }

        }

        /// <summary>
        /// SHA-1 hex hashes of images already kept. It is filled before any download thread starts,
        /// and the threads lock it while they read and add.
        /// </summary>
        static List<String> fs = new List<string>();

        /// <summary>
        /// Hashes the file's bytes and returns uppercase hex with the dashes removed, 40 characters
        /// for SHA-1.
        /// </summary>
        private static string GetHash(string path)
        {
            SHA1 sha = SHA1.Create();
            FileStream fileStream = new FileStream(path, FileMode.Open);
            byte[] hash = sha.ComputeHash(fileStream);
            fileStream.Close();
            return BitConverter.ToString(hash).Replace("-", "");
        }

        static void Main(string[] args)
        {
            var key = string.Empty;
            // The menu repeats until the input is exactly "0", "1" or "2"; any other text clears
            // the screen and asks again.
            while (key != "0" && key != "1" && key != "2")
            {
                Console.Clear();
                Console.WriteLine("[1]：下载随机图库的图片");
                Console.WriteLine("[2]：等比例缩放图片");
                Console.WriteLine("[0]：退出");
                Console.Write("\r\n请输入序号：");
                key = Console.ReadLine();
            }
            switch (key)
            {
                case "1": Down(); break;
                case "2": Suo(); break;
                case "0": Environment.Exit(0); break;
            }
        }

        public static void Suo()
        {
            Console.Clear();
            Console.WriteLine("请输入序号要操作的目录[当前目录下的]：");
            var d = Console.ReadLine();
            // The name is resolved against the current directory, and the prompt repeats until
            // that folder exists.
            while (!Directory.Exists(Path.Combine(Environment.CurrentDirectory, d)))
            {
                Console.Clear();
                Console.WriteLine("目录不存在！");
                Console.WriteLine("请输入序号要操作的目录[当前目录下的]：");
                d = Console.ReadLine();
            }

            d = Path.Combine(Environment.CurrentDirectory, d);

            DirectoryInfo directoryInfo = new DirectoryInfo(d);
            if (!Directory.Exists(directoryInfo + "/th"))
            {
                Directory.CreateDirectory(directoryInfo + "/th");
            }
            // GetFiles lists only files, not folders, so the th subfolder and the copies written
            // into it are not processed again.
            var list = directoryInfo.GetFiles();

            for (int i = 0; i < list.Length; i++)
            {
                // Files that are not images are reported and skipped inside AdjustPhoto.
                ImgHelper.AdjustPhoto(directoryInfo.ToString(), list[i].Name, "/th/" + list[i].Name, 500, 500);
                Console.Clear();
                // The progress count includes skipped non-image files.
                Console.WriteLine(string.Format("共{0}张图片，已处理{1}张！", list.Length, i + 1));
            }
        }

        public static void Down()
        {
            var k = string.Empty;
            // Only y or n, in either case, leaves this loop; the answer picks a single download or
            // the endless threaded mode below.
            do
            {
                Console.Clear();
                Console.WriteLine("是否启用调试下载1次？[y or n]：");
                k = Console.ReadLine();
            } while (k != "y" && k != "Y" && k != "n" && k != "N");


            Console.Clear();
            string url = "https://api.mtyqx.cn/api/random.php";

            Console.WriteLine("请输随机壁纸的URL[默认：https://api.mtyqx.cn/api/random.php]：");
            var urlstr = Console.ReadLine();
            // An empty answer keeps the default URL.
            if (!string.IsNullOrEmpty(urlstr))
            {
                url = urlstr;
            }

            string path = Environment.CurrentDirectory + "/img/";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            if (!Directory.Exists(path + "/th"))
            {
                Directory.CreateDirectory(path + "/th");
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            // Only top-level files are hashed, so scaled copies in th never count as duplicates.
            var files = directoryInfo.GetFiles();
            foreach (var file in files)
            {
                fs.Add(GetHash(file.FullName));
            }

            Console.WriteLine(string.Format("成功加载:{0}个", fs.Count));

            // Debug mode performs one download, check and scale, then returns.
            if (k == "y" || k == "Y")
            {
                string filename = string.Format("{0:N}.jpg", System.Guid.NewGuid());
                string filePath = path + filename;

                if (DownPic(url, filePath))
                {
                    var hash = GetHash(filePath);
                    // A download whose bytes match a kept image is deleted; a new one is scaled
                    // and its hash recorded.
                    if (fs.Contains(hash))
                    {
                        Console.WriteLine("重复：" + filePath);
                        File.Delete(filePath);
                    }
                    else
                    {
                        ImgHelper.AdjustPhoto(path, filename, "/th/" + filename, 500, 500);
                        fs.Add(hash);
                    }
                }
            }

            if (k == "n" || k == "N")
            {

                // Starts ten threads that download without end. They are ordinary foreground
                // threads, so the process keeps running after Down and Main return.
                for (int i = 0; i < 10; i++)
                {
                    Thread thread = new Thread(new ThreadStart(() =>
                    {
                        while (true)
                        {
                            // Format "N" gives 32 hex digits with no hyphens, so the threads do
                            // not pick the same file name.
                            string filename = string.Format("{0:N}.jpg", System.Guid.NewGuid());
                            string filePath = path + filename;

                            if (DownPic(url, filePath))
                            {
                                var hash = GetHash(filePath);
                                // Downloading and hashing run in parallel, but the duplicate
                                // check, scaling and recording happen under the lock. This makes
                                // the check and add one step and also means only one thread scales
                                // at a time.
                                lock (fs)
                                {
                                    if (fs.Contains(hash))
                                    {
                                        Console.WriteLine("重复：" + filePath);
                                        File.Delete(filePath);
                                    }
                                    else
                                    {
                                        ImgHelper.AdjustPhoto(path, filename, "/th/" + filename, 500, 500);
                                        fs.Add(hash);
                                    }
                                }
                            }
                        }
                    }));
                    thread.Start();
                }
            }

        }


        /// <summary>
        /// 下载图片
        /// </summary>
        /// <param name="PicSourceUrl">图片原地址</param>
        /// <param name="filePath">保存的路径</param>
        /// <returns>返回成功信息</returns>
        public static bool DownPic(string PicSourceUrl, string filePath)
        {

            // The response is copied to filePath, and true is returned only if nothing throws
            // along the way.
            try
            {
                WebRequest request = WebRequest.Create(PicSourceUrl);
                WebResponse response = request.GetResponse();
                System.IO.Stream reader = response.GetResponseStream();

                using (FileStream writer = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    try
                    {
                        byte[] buff = new byte[512];
                        int c = 0; //实际读取的字节数
                        // The body is read in 512-byte chunks until Read returns 0, and each chunk
                        // is written using the count actually read.
                        while ((c = reader.Read(buff, 0, buff.Length)) > 0)
                        {
                            writer.Write(buff, 0, c);
                        }
                        writer.Close();
                        writer.Dispose();
                        reader.Close();
                        reader.Dispose();
                        response.Close();
                    }
                    catch (Exception)
                    {
                        // A failure during copying returns false without printing a message; the
                        // finally block still runs before the method returns.
                        return false;
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                            writer.Dispose();
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader.Dispose();
                        }
                        // The streams and response are closed here whether the copy succeeded or
                        // failed.
                        if (response != null) response.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Failures while creating the request, getting the response or opening the file
                // are printed before false is returned.
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }
    }
}
