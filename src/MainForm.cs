/*
 * Builds a Windows Forms window that collects image paths from file and folder pickers, drag and
 * drop, and command-line arguments, then runs each image through ImageProcessor.Process one at a
 * time with the chosen size rule, fill colour, centring and PNG options. All intake routes end in
 * AddFiles, which keeps the files list and the visible list box in step and drops duplicates.
 * StartProcessing walks that list, runs each file on a worker task and awaits it, then logs the
 * result, appends failures to a timestamped report and updates the progress, elapsed and
 * remaining-time labels. The running flag is the shared guard: while it is set, adding, clearing,
 * dropping and a second start are all refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
sealed class MainForm : Form
{
    /// <summary>
    /// Entries are lowercase with the leading dot, because IsImage lowercases Path.GetExtension
    /// before matching, so "A.JPG" is accepted.
    /// </summary>
    private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
    /// <summary>
    /// Processing order is the order added; this list and fileList.Items are only changed together,
    /// in AddFiles and ClearFiles, so positions in both match.
    /// </summary>
    private readonly List<string> files = new List<string>();
    private readonly ListBox fileList = new ListBox();
    private readonly TextBox outputBox = new TextBox();
    private readonly ComboBox fillBox = new ComboBox();
    private readonly ComboBox sizeRuleBox = new ComboBox();
    private readonly CheckBox centeredBox = new CheckBox();
    private readonly CheckBox pngBox = new CheckBox();
    private readonly CheckBox recursiveBox = new CheckBox();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label status = new Label();
    private readonly Label elapsed = new Label();
    private readonly Label remaining = new Label();
    private readonly TextBox log = new TextBox();
    private readonly Button startButton = new Button();
    private readonly Timer clock = new Timer();
    private Stopwatch watch;
    /// <summary>
    /// Set for the whole batch; the intake handlers return early while it is set, because the loop
    /// reads files[i] and files.Count on every pass.
    /// </summary>
    private bool running;

    public MainForm(string[] startupArgs = null)
    {
        Text = "图片尺寸4倍数补齐工具"; Width = 960; Height = 720;
        MinimumSize = new Size(780, 580); StartPosition = FormStartPosition.CenterScreen;
        this.Font = new Font("Microsoft YaHei UI", 9F);
        // The icon built from the resource stream is disposed when the using block ends, so the
        // form keeps a clone of it instead.
        using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("AppIcon"))
            if (iconStream != null)
                using (var icon = new Icon(iconStream)) this.Icon = (Icon)icon.Clone();
        BuildUi();
        // Theming runs after BuildUi so every control exists, and it overrides colours set there,
        // including the white given to the log and its frame.
        ApplyDossierTheme(this);
        // Arguments go last because they set the combo boxes and check boxes that BuildUi has just
        // filled.
        LoadStartupArguments(startupArgs ?? new string[0]);
        clock.Interval = 250;
        // The tick only repaints elapsed time; the remaining-time estimate changes only when a
        // file finishes.
        clock.Tick += (_, __) => { if (running && watch != null) elapsed.Text = "已用时间：" + Duration(watch.Elapsed); };
    }

    /// <summary>
    /// All arguments are read before any folder is listed, so --recursive applies wherever it
    /// appears relative to the paths; a flag given as the last argument without its value ends up
    /// in the final branch and is ignored.
    /// </summary>
    private void LoadStartupArguments(string[] args)
    {
        var starts = false;
        var inputs = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i] ?? ""; 
            if (a == "--rule" && i + 1 < args.Length)
            {
                // Matching is case-insensitive and any unknown value falls back to the first rule;
                // for example "--rule POWER2" selects index 2 and "--rule x" selects index 0.
                var rule = args[++i].ToLowerInvariant();
                sizeRuleBox.SelectedIndex = rule == "even" ? 1 : rule == "power2" ? 2 : 0;
            }
            else if (a == "--fill" && i + 1 < args.Length)
            {
                var fill = args[++i].ToLowerInvariant();
                fillBox.SelectedIndex = fill == "white" ? 1 : fill == "black" ? 2 : 0;
            }
            else if (a == "--output-dir" && i + 1 < args.Length) outputBox.Text = args[++i];
            else if (a == "--centered") centeredBox.Checked = true;
            else if (a == "--no-centered") centeredBox.Checked = false;
            else if (a == "--png") pngBox.Checked = true;
            else if (a == "--recursive") recursiveBox.Checked = true;
            else if (a == "--start") starts = true;
            else if (!a.StartsWith("--", StringComparison.Ordinal) && (File.Exists(a) || Directory.Exists(a))) inputs.Add(a);
        }
        var paths = new List<string>();
        foreach (var p in inputs)
        {
            // A subfolder that cannot be read ends that folder's listing; the images found before it
            // are kept and the reason is logged.
            try
            {
                // A listed file that is not an image is dropped here; AddFiles would drop it
                // anyway.
                if (File.Exists(p) && IsImage(p)) paths.Add(p);
                else if (Directory.Exists(p)) paths.AddRange(Directory.EnumerateFiles(p, "*", recursiveBox.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Where(IsImage));
            }
            catch (Exception ex) { Log("[添加失败] " + p + "；" + ex.Message); }
        }
        AddFiles(paths);
        // Auto-start only happens if at least one image was found; BeginInvoke posts the call so
        // processing begins after the Shown handlers finish and the window is on screen.
        if (starts && files.Count > 0)
            Shown += (_, __) => BeginInvoke(new Action(() => StartProcessing(this, EventArgs.Empty)));
    }
    /// <summary>
    /// Recurses through every nested container, so controls added to rows and frames are themed as
    /// well; the start button is the only button styled differently.
    /// </summary>
    private void ApplyDossierTheme(Control root)
    {
        var background = Color.FromArgb(238, 234, 224); var panel = Color.FromArgb(250, 248, 242);
        var navy = Color.FromArgb(23, 39, 80); var blue = Color.FromArgb(23, 53, 116); var brass = Color.FromArgb(196, 168, 78);
        BackColor = background; ForeColor = navy;
        foreach (Control child in root.Controls)
        {
            child.Font = new Font("Microsoft YaHei UI", 9F); child.ForeColor = navy;
            if (child is Button button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = button == startButton ? brass : Color.FromArgb(170,167,158);
                button.FlatAppearance.BorderSize = button == startButton ? 2 : 1;
                button.BackColor = button == startButton ? blue : Color.FromArgb(247,243,233);
                button.ForeColor = button == startButton ? Color.White : navy;
            }
            else if (child is TextBox || child is ListBox || child is ComboBox) child.BackColor = panel;
            else if (child is Panel || child is GroupBox || child is TableLayoutPanel || child is FlowLayoutPanel) child.BackColor = background;
            else if (child is StatusStrip) { child.BackColor = blue; child.ForeColor = Color.White; }
            // Recursion is needed because root.Controls holds direct children only.
            if (child.HasChildren) ApplyDossierTheme(child);
        }
    }
    private void BuildUi()
    {
        var topRow1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
        topRow1.Controls.Add(Button("选择多个图片", ChooseFiles));
        topRow1.Controls.Add(Button("选择文件夹", ChooseFolder));
        topRow1.Controls.Add(Button("清空列表", ClearFiles));
        Controls.Add(topRow1);
        var topRow2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
        topRow2.Controls.Add(new Label { Text = "尺寸规则：", AutoSize = true, Margin = new Padding(3,8,0,0) });
        sizeRuleBox.DropDownStyle = ComboBoxStyle.DropDownList; sizeRuleBox.Width = 145;
        sizeRuleBox.Items.AddRange(new object[] { "4 的倍数", "偶数（2 的倍数）", "2ⁿ（2 的幂）" }); sizeRuleBox.SelectedIndex = 0;
        topRow2.Controls.Add(sizeRuleBox);
        topRow2.Controls.Add(new Label { Text = "补边颜色：", AutoSize = true, Margin = new Padding(3,8,0,0) });
        fillBox.DropDownStyle = ComboBoxStyle.DropDownList; fillBox.Width = 80;
        fillBox.Items.AddRange(new object[] { "透明", "白色", "黑色" }); fillBox.SelectedIndex = 0; topRow2.Controls.Add(fillBox);
        centeredBox.Text = "内容居中"; centeredBox.Checked = true; centeredBox.AutoSize = true; centeredBox.Margin = new Padding(12,6,0,0); topRow2.Controls.Add(centeredBox);
        pngBox.Text = "统一输出无损 PNG"; pngBox.AutoSize = true; pngBox.Margin = new Padding(12,6,0,0); topRow2.Controls.Add(pngBox);
        recursiveBox.Text = "文件夹含子目录"; recursiveBox.Checked = true; recursiveBox.AutoSize = true; recursiveBox.Margin = new Padding(12,6,0,0); topRow2.Controls.Add(recursiveBox);
        Controls.Add(topRow2);

        var outRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 2, 8, 2), ColumnCount = 4 };
        outRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        outRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        outRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        outRow.Controls.Add(new Label { Text = "输出目录（留空＝原位置替换）：", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        outputBox.Dock = DockStyle.Fill; outRow.Controls.Add(outputBox, 1, 0);
        outRow.Controls.Add(Button("浏览", ChooseOutput), 2, 0);
        outRow.Controls.Add(Button("恢复原位置替换", ClearOutput), 3, 0);
        Controls.Add(outRow);

        fileList.Dock = DockStyle.Top; fileList.Height = 160; fileList.HorizontalScrollbar = true;
        fileList.AllowDrop = true;
        fileList.DragEnter += FileListDragEnter;
        fileList.DragOver += FileListDragEnter;
        fileList.DragDrop += FileListDragDrop;
        Controls.Add(fileList);
        var progressRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8), ColumnCount = 3, RowCount = 2 };
        progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        progress.Dock = DockStyle.Fill; progressRow.Controls.Add(progress, 0, 0); progressRow.SetColumnSpan(progress, 3);
        status.Text = "就绪"; status.AutoSize = true;
        elapsed.Text = "已用时间：00:00:00"; elapsed.AutoSize = true;
        remaining.Text = "剩余时间：--:--:--"; remaining.AutoSize = true;
        progressRow.Controls.Add(status, 0, 1); progressRow.Controls.Add(elapsed, 1, 1); progressRow.Controls.Add(remaining, 2, 1);
        Controls.Add(progressRow);
        startButton.Text = "开始处理"; startButton.Dock = DockStyle.Bottom; startButton.Height = 42;
        startButton.Click += StartProcessing; Controls.Add(startButton);
        var info = new StatusStrip { Dock = DockStyle.Bottom, SizingGrip = false };
        info.Items.Add(new ToolStripStatusLabel("制作者：brirefen"));
        info.Items.Add(new ToolStripStatusLabel("联系邮箱：contact@mail.example") { IsLink = true });
        Controls.Add(info);
        var logGroup = new GroupBox { Text = "实时处理日志", Dock = DockStyle.Fill, Padding = new Padding(8) };
        var logFrame = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.Fixed3D, BackColor = Color.White, Padding = new Padding(1) };
        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.WordWrap = true; log.AcceptsReturn = true;
        log.BorderStyle = BorderStyle.None; log.BackColor = Color.White; log.Dock = DockStyle.Fill;
        logFrame.Controls.Add(log); logGroup.Controls.Add(logFrame); Controls.Add(logGroup);
        // Docking runs from the last child to the first, so the Fill group goes to the front and is
        // docked last, taking only the space the rows leave.
        logGroup.BringToFront();
        // Later-added controls with Dock Top sit above earlier ones, so the order is adjusted
        // here: topRow1 and progressRow swap child indexes so the button row ends up at the very top
        // and the progress block just above the log.
        int topIndex = Controls.GetChildIndex(topRow1), progressIndex = Controls.GetChildIndex(progressRow);
        if (topIndex < progressIndex) { Controls.SetChildIndex(topRow1, progressIndex); Controls.SetChildIndex(progressRow, topIndex); }
        else { Controls.SetChildIndex(progressRow, topIndex); Controls.SetChildIndex(topRow1, progressIndex); }
    }
    /// <summary>
    /// Every toolbar button is auto-sized to its caption and wired to its handler in one call.
    /// </summary>
    private Button Button(string text, EventHandler handler) { var b = new Button { Text = text, AutoSize = true }; b.Click += handler; return b; }

    private bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    /// <summary>
    /// A file chosen through the all-files filter is still dropped by the extension check in
    /// AddFiles.
    /// </summary>
    private void ChooseFiles(object sender, EventArgs e)
    {
        // Adding is refused while running for the same reason as clearing.
        if (running) return;
        using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*" })
            if (dialog.ShowDialog() == DialogResult.OK) AddFiles(dialog.FileNames);
    }
    private void ChooseFolder(object sender, EventArgs e)
    {
        if (running) return;
        // An empty or null result means the picker was cancelled, and nothing changes.
        var folder = ModernFolderPicker.Show(this.Handle, "选择图片文件夹");
        if (!string.IsNullOrEmpty(folder))
        {
            var option = recursiveBox.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Paths that contain the default output folder name are skipped so earlier results are
            // not padded a second time; startup folder arguments are not filtered this way. A subfolder
            // that cannot be read leaves the list as it was and the reason is logged.
            try { AddFiles(Directory.EnumerateFiles(folder, "*", option).Where(IsImage).Where(p => !p.Contains("像素补齐_输出")).ToList()); }
            catch (Exception ex) { Log("[添加失败] " + folder + "；" + ex.Message); }
        }
    }
    private void ChooseOutput(object sender, EventArgs e)
    {
        var folder = ModernFolderPicker.Show(this.Handle, "选择输出目录");
        // Only sets the text; the folder is created when processing starts.
        if (!string.IsNullOrEmpty(folder)) outputBox.Text = folder;
    }
    /// <summary>
    /// An empty output box makes StartProcessing replace the original files in place.
    /// </summary>
    private void ClearOutput(object sender, EventArgs e) => outputBox.Clear();
    private void ClearFiles(object sender, EventArgs e)
    {
        if (running) return;
        // Resets the progress bar too, so the next batch starts from an empty bar.
        files.Clear(); fileList.Items.Clear(); progress.Value = 0; status.Text = "就绪";
    }
    /// <summary>
    /// Also handles DragOver, so the effect is recomputed on every move and shows no-drop while a
    /// batch runs.
    /// </summary>
    private void FileListDragEnter(object sender, DragEventArgs e)
    {
        if (!running && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effect = DragDropEffects.Copy;
        else
            e.Effect = DragDropEffects.None;
    }
    private void FileListDragDrop(object sender, DragEventArgs e)
    {
        // The same checks as in the enter handler are repeated, since the drop can arrive after
        // running has changed.
        if (running || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (dropped == null || dropped.Length == 0) return;
        var accepted = new List<string>();
        var droppedFolders = 0;
        foreach (var path in dropped)
        {
            try
            {
                if (File.Exists(path))
                {
                    if (IsImage(path)) accepted.Add(path);
                }
                else if (Directory.Exists(path))
                {
                    // Folders are counted even when listing them fails, so the count in the log is
                    // of folders dropped, not folders read.
                    droppedFolders++;
                    var option = recursiveBox.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    accepted.AddRange(Directory.EnumerateFiles(path, "*", option).Where(IsImage).Where(p => !p.Contains("像素补齐_输出")));
                }
            }
            catch (Exception ex) { Log("[拖入失败] " + path + "；" + ex.Message); }
        }
        // The new-image count is the list growth, so duplicates and non-images are excluded;
        // dropping two folders holding 5 images, 2 already listed, logs 3 new.
        var before = files.Count; AddFiles(accepted); Log($"已拖入 {dropped.Length} 个项目（其中 {droppedFolders} 个文件夹），新增 {files.Count-before} 张图片。");
    }
    private void AddFiles(IEnumerable<string> paths)
    {
        // Seeded with the current list and compared case-insensitively, so a path differing only
        // in letter case counts as already present, and repeats within one batch are caught too.
        var existing = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        foreach (var p in paths)
            if (IsImage(p) && existing.Add(p)) { files.Add(p); fileList.Items.Add(p); }
        // The status is rewritten even when nothing new was added.
        status.Text = "已选择 " + files.Count + " 个图片";
    }
    private async void StartProcessing(object sender, EventArgs e)
    {
        if (running) return;
        if (files.Count == 0) { MessageBox.Show("请先选择图片或文件夹。", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
        var outDir = outputBox.Text.Trim();
        var replaceOriginal = outDir.Length == 0;
        // The output folder is created before running is set, so a failure here leaves the form
        // ready for another try.
        try { if (!replaceOriginal) Directory.CreateDirectory(outDir); }
        catch (Exception ex) { MessageBox.Show("无法创建输出目录：" + ex.Message); return; }
        running = true; startButton.Enabled = false; progress.Maximum = files.Count; progress.Value = 0;
        watch = Stopwatch.StartNew(); clock.Start();
        Log("开始处理 " + files.Count + " 个图片；" + (replaceOriginal ? "模式：原位置替换原文件" : "输出目录：" + outDir));
        // In replace mode the report goes beside the first listed file, even when files come from
        // several folders.
        var reportDir = replaceOriginal ? Path.GetDirectoryName(files[0]) : outDir;
        // The name is fixed once per batch, so all failures of one run go to a single file, and
        // AppendAllText creates it only on the first failure, which is why an all-success run
        // leaves no report.
        var reportPath = Path.Combine(reportDir, "错误报告_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        var success = 0; var failure = 0;
        for (var i = 0; i < files.Count; i++)
        {
            // Options are read again for each file and only the start button is disabled, so a
            // change made mid-batch applies to the files that follow; the rule and fill are passed
            // as their displayed item text.
            var selectedRule = sizeRuleBox.Text; var selectedFill = fillBox.Text; var selectedCentered = centeredBox.Checked; var selectedPng = pngBox.Checked;
            // The image work runs on a pool thread; the await returns to the UI thread, so the
            // logging and label updates below touch controls from their own thread.
            var result = await Task.Run(() => ImageProcessor.Process(files[i], outDir, replaceOriginal, selectedRule, selectedFill, selectedCentered, selectedPng));
            if (result.Success) success++; else failure++;
            var line = string.Format("[{0}] {1}  {2} -> {3}  {4}", result.Success ? "成功" : "失败", Path.GetFileName(result.Source), result.OldSize, result.NewSize, result.Message);
            Log(line);
            // Each failure is appended at once, so the report keeps the earlier lines if the batch
            // stops part way; a report that cannot be written is logged and the batch goes on.
            try { if (!result.Success) File.AppendAllText(reportPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine, System.Text.Encoding.UTF8); }
            catch (Exception ex) { Log("[报告写入失败] " + reportPath + "；" + ex.Message); }
            progress.Value = i + 1; status.Text = "进度：" + (i+1) + "/" + files.Count;
            var elapsedSeconds = watch.Elapsed.TotalSeconds;
            // Average time per finished file times the files left; for example 3 of 10 done after
            // 6 s gives 6 / 3 × 7 = 14 s.
            var remainingSeconds = elapsedSeconds / (i + 1) * (files.Count - i - 1);
            remaining.Text = "剩余时间：" + Duration(TimeSpan.FromSeconds(remainingSeconds));
        }
        // The flag is cleared before the message boxes, so the intake buttons work again as soon
        // as the summary appears.
        watch.Stop(); clock.Stop(); running = false; startButton.Enabled = true; remaining.Text = "剩余时间：00:00:00"; status.Text = "完成：成功 " + success + "，失败 " + failure;
        if (failure > 0)
        {
            Log("处理完成；发现错误，错误报告：" + reportPath);
            MessageBox.Show("处理完成\n成功：" + success + "\n失败：" + failure + "\n\n错误报告：" + reportPath, Text);
        }
        else
        {
            Log("处理完成；全部成功，未生成处理报告。");
            MessageBox.Show("处理完成\n成功：" + success + "\n失败：0\n\n全部成功，未生成处理报告。", Text);
        }
    }
    /// <summary>
    /// Moving the caret to the end and scrolling to it keeps the newest line in view.
    /// </summary>
    private void Log(string text) { log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine); log.SelectionStart = log.TextLength; log.SelectionLength = 0; log.ScrollToCaret(); }
    /// <summary>
    /// Hours come from TotalHours truncated to an int, so they do not wrap at a day: 26.5 hours
    /// shows as 26:30:00.
    /// </summary>
    private static string Duration(TimeSpan t) { return string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds); }
}
