/*
 * Runs the program in render mode as a child process for each case, loads the PNG it wrote and
 * probes pixels. Render owns a fresh temporary directory per call, and Ink and InkCount decide
 * what counts as drawn. MonoExe is also used by ServiceTests to start the service.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace DraleNix.Tests
{
    // 出图：像用户那样跑 mono DraleNix.exe --render out.png --json job.json
    public class RenderTests
    {
        internal static string ExePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DraleNix.exe"); }
        }

        internal static ProcessStartInfo MonoExe(string args)
        {
            // The exe path is quoted so a base directory with spaces stays one argument; stdout is
            // decoded as UTF-8 for non-ASCII output.
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + args);
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardInput = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            return si;
        }

        static Bitmap Render(string json)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dralenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string png = Path.Combine(dir, "out.png");
            string jobFile = Path.Combine(dir, "job.json");
            // With json null the job file is never written, which produces the missing-file case.
            if (json != null) File.WriteAllText(jobFile, json, Encoding.UTF8);
            using (Process p = Process.Start(MonoExe("--render \"" + png + "\" --json \"" + jobFile + "\"")))
            {
                // Reading output to the end before WaitForExit keeps the child from blocking on a
                // full pipe; that output becomes the assert message if no PNG appears.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(File.Exists(png), output);
            }
            // Loading from an in-memory copy keeps the bitmap from holding the PNG file open.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(png)));
        }

        static bool Ink(Bitmap b, int x, int y)
        {
            Color c = b.GetPixel(x, y);
            // Ink means not fully transparent and darker than mid-grey, a channel sum below 384:
            // black counts, white or transparent pixels do not.
            return c.A > 0 && c.R + c.G + c.B < 3 * 128;
        }

        static int InkCount(Bitmap b)
        {
            int n = 0;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                    if (Ink(b, x, y)) n++;
            return n;
        }

        [Fact]
        public void LineJobDrawsAt300DpiWhereItShould()
        {
            // x=2 y=10 len=46 mm，0.35mm 粗：约 x 24..567 像素，y 118..122 像素
            using (Bitmap b = Render("{\"w\":50,\"h\":20,\"labels\":[{\"els\":[{\"t\":\"line\",\"x\":2,\"y\":10,\"len\":46}]}]}"))
            {
                // At 300 dpi, 50 mm is 50 × 300 / 25.4 ≈ 590.6 px and 20 mm ≈ 236.2 px.
                Assert.Equal(591, b.Width);
                Assert.Equal(236, b.Height);
                Assert.True(Ink(b, 30, 120));
                Assert.True(Ink(b, 295, 120));
                Assert.True(Ink(b, 560, 120));
                Assert.False(Ink(b, 295, 112));
                Assert.False(Ink(b, 295, 128));
                Assert.False(Ink(b, 15, 120));
                Assert.False(Ink(b, 575, 120));
            }
        }

        [Fact]
        public void TextLeavesInk()
        {
            using (Bitmap b = Render("{\"w\":50,\"h\":20,\"labels\":[{\"els\":[{\"txt\":\"色卡 AB-12\",\"x\":2,\"y\":2,\"s\":4,\"b\":true}]}]}"))
            {
                Assert.True(InkCount(b) > 50);
            }
        }

        [Fact]
        public void MissingJobFileStillWritesBlankLabel()
        {
            using (Bitmap b = Render(null))
            {
                Assert.Equal(591, b.Width);
                Assert.Equal(236, b.Height);
                Assert.Equal(0, InkCount(b));
            }
        }
    }
}
