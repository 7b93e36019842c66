/*
 * Runs the image padding tool either as a window or as a headless self-test chosen by command-line
 * flags, and reports the outcome through the process exit code. The self-test calls
 * ImageProcessor's Target, Pad and Process on small generated bitmaps and temporary files, and
 * writes a PASS or FAIL report beside the executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The self-test runs before any Forms setup and never opens a window; its return value
        // becomes the exit code.
        if (args.Contains("--self-test")) return SelfTest();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        MainForm form = new MainForm(args);
        // The smoke test just proves the form can be built and shown: it closes the form after 500
        // ms, so Application.Run returns and Main exits with 0.
        if (args.Contains("--smoke-test"))
        {
            Timer timer = new Timer { Interval = 500 };
            // Stopping the timer first keeps the tick from firing a second time while the form is
            // closing.
            timer.Tick += delegate { timer.Stop(); form.Close(); };
            timer.Start();
        }
        Application.Run(form);
        return 0;
    }

    static int SelfTest()
    {
        // The report goes next to the executable and is written on both success and failure.
        string result = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exe_self_test.txt");
        try
        {
            // Each mode rounds up to the nearest qualifying size and keeps a size that already
            // qualifies, e.g. 1919 becomes 1920 while 4 stays 4.
            if (ImageProcessor.Target(1, "4 的倍数") != 4 || ImageProcessor.Target(4, "4 的倍数") != 4 || ImageProcessor.Target(1919, "4 的倍数") != 1920) throw new Exception("Multiple-of-4 calculation failed");
            if (ImageProcessor.Target(5, "偶数（2 的倍数）") != 6 || ImageProcessor.Target(6, "偶数（2 的倍数）") != 6) throw new Exception("Even calculation failed");
            if (ImageProcessor.Target(513, "2ⁿ（2 的幂）") != 1024 || ImageProcessor.Target(512, "2ⁿ（2 的幂）") != 512) throw new Exception("Power-of-two calculation failed");
            using (Bitmap source = new Bitmap(7, 5, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(source)) graphics.Clear(Color.FromArgb(255, 12, 34, 56));
                source.SetPixel(0, 0, Color.FromArgb(255, 201, 11, 22));
                int left, top;
                using (Bitmap output = ImageProcessor.Pad(source, Color.Transparent, true, "4 的倍数", out left, out top))
                {
                    // 7x5 grows to 8x8, adding 1 column and 3 rows; the test expects the source at
                    // offset (0, 1), half of each extra amount rounded down.
                    if (output.Width != 8 || output.Height != 8 || left != 0 || top != 1) throw new Exception("Output geometry failed");
                    for (int y = 0; y < source.Height; y++) for (int x = 0; x < source.Width; x++) if (source.GetPixel(x, y).ToArgb() != output.GetPixel(x + left, y + top).ToArgb()) throw new Exception("Source pixels changed");
                    // Corner (7,7) lies outside the source area, which spans columns 0-6 and rows
                    // 1-5, so it must be padding.
                    if (output.GetPixel(output.Width - 1, output.Height - 1).A != 0) throw new Exception("Transparent padding failed");
                }
            }
            // A GUID in the name keeps repeated or parallel runs from sharing files.
            string directory = Path.Combine(Path.GetTempPath(), "ImagePad4ToolSelfTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string replacePath = Path.Combine(directory, "replace.png");
            using (Bitmap source = new Bitmap(5, 7)) source.Save(replacePath, System.Drawing.Imaging.ImageFormat.Png);
            // With no output directory, the test expects the source file to be overwritten with
            // the padded 8x8 image.
            ProcessResult inPlace = ImageProcessor.Process(replacePath, "", true, "4 的倍数", "透明", true, false);
            if (!inPlace.Success) throw new Exception("In-place replacement failed: " + inPlace.Message);
            using (Image replaced = Image.FromFile(replacePath))
            {
                if (replaced.Width != 8 || replaced.Height != 8) throw new Exception("In-place output size failed");
            }
            // Any file matching this pattern left behind means the replacement did not finish
            // cleanly.
            if (Directory.GetFiles(directory, "*.imagepad.tmp*").Length != 0) throw new Exception("Temporary replacement file was not cleaned");
            string collisionSource = Path.Combine(directory, "collision.png");
            string outputDirectory = Path.Combine(directory, "output");
            Directory.CreateDirectory(outputDirectory);
            using (Bitmap source = new Bitmap(9, 9)) source.Save(collisionSource, System.Drawing.Imaging.ImageFormat.Png);
            // A 2x2 file already sits at the destination, so success means it was overwritten by
            // the 12x12 result (9 rounded up to 12).
            using (Bitmap existing = new Bitmap(2, 2)) existing.Save(Path.Combine(outputDirectory, "collision.png"), System.Drawing.Imaging.ImageFormat.Png);
            ProcessResult collision = ImageProcessor.Process(collisionSource, outputDirectory, false, "4 的倍数", "透明", true, false);
            if (!collision.Success) throw new Exception("Output collision replacement failed: " + collision.Message);
            using (Image replaced = Image.FromFile(Path.Combine(outputDirectory, "collision.png")))
            {
                if (replaced.Width != 12 || replaced.Height != 12) throw new Exception("Existing output was not replaced");
            }
            // The temporary directory is removed only when every check passes.
            Directory.Delete(directory, true);
            File.WriteAllText(result, "PASS\r\nMultiple of 4: PASS\r\nEven size: PASS\r\nPower of two: PASS\r\nNo crop/resize, pixel equality: PASS\r\nTransparent padding: PASS\r\nIn-place replacement: PASS\r\nExisting output replacement: PASS\r\n", System.Text.Encoding.UTF8);
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(result, "FAIL\r\n" + exception, System.Text.Encoding.UTF8);
            return 1;
        }
    }
}
