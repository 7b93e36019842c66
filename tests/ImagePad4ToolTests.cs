/*
 * Tests for an image-padding tool: `ImageProcessor.Process` grows an image to a size rule, fills
 * the margin and saves it into an output folder or in place, and `MainForm` takes startup
 * arguments, lays out its controls and runs a batch. Each test builds a unique temp folder with
 * `NewFolder`, writes sample images through `SaveImage`, and deletes the folder at the end. The
 * form tests find controls by type and caption through the recursive `All` walk rather than by
 * field. Tests run one at a time because the forms share one UI toolkit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The forms share one UI toolkit, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ImagePad4ToolTests
{
    /// <summary>
    /// Appends a GUID in "N" form (32 hex digits, no dashes) to the temp path, so parallel or
    /// repeated runs never share a folder.
    /// </summary>
    private static string NewFolder()
    {
        string directory = Path.Combine(Path.GetTempPath(), "ImagePad4ToolTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Fills the image with one colour and then marks only pixel (0, 0) with another, so tests can
    /// find where the original top-left corner lands after padding.
    /// </summary>
    private static string SaveImage(string directory, string name, int width, int height, ImageFormat format)
    {
        string path = Path.Combine(directory, name);
        using (Bitmap source = new Bitmap(width, height))
        {
            using (Graphics graphics = Graphics.FromImage(source)) graphics.Clear(Color.FromArgb(255, 12, 34, 56));
            source.SetPixel(0, 0, Color.FromArgb(255, 201, 11, 22));
            source.Save(path, format);
        }
        return path;
    }

    /// <summary>
    /// Flattens the control tree depth-first, each control followed by its descendants, so nested
    /// containers are searched too.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void ProcessPadsIntoOutputFolderByRuleCentredWithFill()
    {
        string directory = NewFolder(), output = Path.Combine(directory, "out");
        Directory.CreateDirectory(output);
        string source = SaveImage(directory, "a.png", 5, 3, ImageFormat.Png);
        // A 5×3 image under the power-of-two rule rounds each side up to the next power of two,
        // giving 8 and 4.
        ProcessResult result = ImageProcessor.Process(source, output, false, "2ⁿ（2 的幂）", "白色", true, false);
        Assert.True(result.Success, result.Message);
        Assert.Equal("5×3", result.OldSize);
        Assert.Equal("8×4", result.NewSize);
        using (Bitmap padded = new Bitmap(Path.Combine(output, "a.png")))
        {
            Assert.Equal(new Size(8, 4), padded.Size);
            // 3 extra columns and 1 extra row give offset 1, 0.
            Assert.Equal(Color.FromArgb(255, 201, 11, 22).ToArgb(), padded.GetPixel(1, 0).ToArgb());
            // Pixel (5, 2) is source pixel (4, 2) shifted by offset 1, 0, so it keeps the source's
            // background colour.
            Assert.Equal(Color.FromArgb(255, 12, 34, 56).ToArgb(), padded.GetPixel(5, 2).ToArgb());
            // Column 0 lies left of the 1-column offset, so it is fill.
            Assert.Equal(Color.White.ToArgb(), padded.GetPixel(0, 0).ToArgb());
            // Row 3 is the single extra row, placed entirely below the image because the top
            // offset is 0, and column 7 lies past 1 + 5, so this corner is fill.
            Assert.Equal(Color.White.ToArgb(), padded.GetPixel(7, 3).ToArgb());
        }
        Directory.Delete(directory, true);
    }

    [Theory]
    [InlineData("b.jpg", "透明", false, "b.png")]
    [InlineData("b.jpg", "白色", false, "b.jpg")]
    [InlineData("b.bmp", "黑色", true, "b.png")]
    public void ProcessChoosesOutputFormat(string name, string fill, bool png, string expected)
    {
        string directory = NewFolder(), output = Path.Combine(directory, "out");
        Directory.CreateDirectory(output);
        string source = SaveImage(directory, name, 6, 6, name.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Bmp);
        // Under the multiple-of-4 rule, a 6×6 image grows to 8×8 in every case; only the extension
        // varies with the fill and the PNG flag.
        ProcessResult result = ImageProcessor.Process(source, output, false, "4 的倍数", fill, true, png);
        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { expected }, Directory.GetFiles(output).Select(Path.GetFileName).ToArray());
        using (Image padded = Image.FromFile(Path.Combine(output, expected))) Assert.Equal(new Size(8, 8), padded.Size);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void ProcessReportsUnreadableImageAndWritesNothing()
    {
        string directory = NewFolder(), output = Path.Combine(directory, "out");
        Directory.CreateDirectory(output);
        string source = Path.Combine(directory, "broken.png");
        File.WriteAllText(source, "not an image");
        ProcessResult result = ImageProcessor.Process(source, output, false, "4 的倍数", "透明", true, false);
        Assert.False(result.Success);
        Assert.NotEmpty(result.Message);
        // A failed read must leave the output folder empty, not holding a partial or zero-byte
        // file.
        Assert.Empty(Directory.GetFiles(output));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void StartupArgumentsSelectSettingsAndListEachImageOnce()
    {
        string directory = NewFolder(), output = Path.Combine(directory, "out");
        string first = SaveImage(directory, "a.png", 3, 3, ImageFormat.Png);
        SaveImage(directory, "b.jpg", 3, 3, ImageFormat.Jpeg);
        string notes = Path.Combine(directory, "notes.txt");
        File.WriteAllText(notes, "text");
        // The directory holds `a.png`, which is also passed directly, plus `b.jpg`. The text file
        // is passed directly as well. Only the two images may appear, each once.
        using (MainForm form = new MainForm(new[] { "--rule", "power2", "--fill", "black", "--output-dir", output, "--no-centered", "--png", directory, first, notes }))
        {
            Control[] controls = All(form).ToArray();
            ComboBox[] boxes = controls.OfType<ComboBox>().ToArray();
            Assert.Equal("2ⁿ（2 的幂）", boxes.Single(b => b.Items.Contains("4 的倍数")).Text);
            Assert.Equal("黑色", boxes.Single(b => b.Items.Contains("透明")).Text);
            Assert.Contains(controls.OfType<TextBox>(), t => t.Text == output);
            Assert.False(controls.OfType<CheckBox>().Single(c => c.Text == "内容居中").Checked);
            Assert.True(controls.OfType<CheckBox>().Single(c => c.Text == "统一输出无损 PNG").Checked);
            // Both lists are compared in path order so that the order in which the form adds items
            // does not matter.
            Assert.Equal(new[] { first, Path.Combine(directory, "b.jpg") }, controls.OfType<ListBox>().Single().Items.Cast<string>().OrderBy(p => p));
        }
        Directory.Delete(directory, true);
    }

    [Fact]
    public void LogSitsBetweenProgressBlockAndStartButton()
    {
        using (MainForm form = new MainForm())
        {
            form.Show();
            Control[] controls = All(form).ToArray();
            // The progress block is the `ProgressBar`'s parent container, so the whole block must
            // lie above the log, not just the bar.
            Control log = controls.OfType<GroupBox>().Single(), progressBlock = controls.OfType<ProgressBar>().Single().Parent;
            Assert.True(log.Top >= progressBlock.Bottom, "log top " + log.Top + " above progress bottom " + progressBlock.Bottom);
            Assert.True(log.Bottom <= controls.OfType<Button>().Single(b => b.Text == "开始处理").Top);
        }
    }

    [Fact]
    public void BatchInPlaceRunsToTheEndWhenTheReportCannotBeWrittenAndOpensNoPickerMeanwhile()
    {
        // The first file's folder, where the in-place report goes, is gone by the time Start is pressed.
        string directory = NewFolder(), gone = Path.Combine(directory, "gone");
        Directory.CreateDirectory(gone);
        string broken = Path.Combine(gone, "broken.png"), good = SaveImage(directory, "good.png", 5, 5, ImageFormat.Png);
        File.WriteAllText(broken, "not an image");
        List<string> dialogs = new List<string>();
        using (MainForm form = new MainForm(new[] { broken, good }))
        {
            // The folder is removed after the form has taken its file list but before the run, so
            // the in-place report cannot be written.
            Directory.Delete(gone, true);
            Control[] controls = All(form).ToArray();
            Button[] buttons = controls.OfType<Button>().ToArray();
            // Each other window (a picker, the summary) is noted and closed; the form closes after the
            // summary, or after about five seconds without one.
            Timer timer = new Timer { Interval = 100 };
            int ticks = 0;
            timer.Tick += delegate
            {
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray();
                foreach (Form dialog in open) { dialogs.Add(dialog.Text); dialog.Close(); }
                // The loop stops once a window titled like the form (the summary) has appeared and
                // no other window is open, or after 50 quiet ticks of 100 ms.
                if (open.Length == 0 && (dialogs.Contains(form.Text) || ++ticks > 50)) { timer.Stop(); form.Close(); }
            };
            // The pickers are pressed while the first file is still being processed.
            form.Shown += delegate { timer.Start(); buttons.Single(b => b.Text == "开始处理").PerformClick(); buttons.Single(b => b.Text == "选择多个图片").PerformClick(); buttons.Single(b => b.Text == "选择文件夹").PerformClick(); };
            Application.Run(form);
            // Only the summary may have opened; a picker shown during processing would add another
            // title here.
            Assert.Equal(new[] { form.Text }, dialogs);
            Assert.Contains(controls.OfType<Label>(), l => l.Text == "完成：成功 1，失败 1");
        }
        // The good image was padded in place, overwriting the source: 5×5 becomes 8×8 under the
        // default settings.
        using (Image padded = Image.FromFile(good)) Assert.Equal(new Size(8, 8), padded.Size);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void SelfTestPasses()
    {
        // The assembly's entry point is invoked directly with `--self-test` and must return exit
        // code 0.
        Assert.Equal(0, typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--self-test" } }));
        // A leading byte-order mark is trimmed before checking that the report starts with `PASS`.
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exe_self_test.txt")).TrimStart('\uFEFF'));
    }
}
