/*
 * Pads images out to sizes rounded up by a rule, drawing the original unscaled onto a filled
 * 32-bit canvas. Process loads a file, picks the fill colour and output extension, and saves the
 * padded image to a temp file. It then reloads that file to check its size, copies it over the
 * destination and deletes the temp. Any failure is reported through ProcessResult.Message rather
 * than thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

internal sealed class ProcessResult {
    public bool Success;
    public string Source;
    public string OldSize = "";
    public string NewSize = "";
    public string Message = "";
}

internal static class ImageProcessor {
    public static int Target(int value, string rule) {
        // Rounds up to even: 7 gives 8, and 6 stays 6.
        if (rule.StartsWith("偶数")) return ((value + 1) / 2) * 2;
        // Doubles from 1 until it reaches value, so 100 gives 128, and 0 or 1 gives 1.
        if (rule.StartsWith("2ⁿ")) { int p = 1; while (p < value && p <= 1073741824) p *= 2; return p; }
        // Default rule, rounding up to a multiple of 4: 10 gives 12.
        return ((value + 3) / 4) * 4; // 4的倍数
    }
    public static Bitmap Pad(Image source, Color fill, bool centered, string rule, out int offsetX, out int offsetY) {
        int nw = Target(source.Width, rule), nh = Target(source.Height, rule);
        // With centering, odd slack puts the extra pixel on the right or bottom: width 10 padded
        // to 13 gives offset 1.
        offsetX = centered ? (nw - source.Width) / 2 : 0;
        offsetY = centered ? (nh - source.Height) / 2 : 0;
        Bitmap target = new Bitmap(nw, nh, PixelFormat.Format32bppArgb);
        // Falls back to 96 DPI when the source reports no resolution.
        target.SetResolution(source.HorizontalResolution > 0 ? source.HorizontalResolution : 96, source.VerticalResolution > 0 ? source.VerticalResolution : 96);
        using (Graphics g = Graphics.FromImage(target)) {
            g.Clear(fill);
            g.DrawImageUnscaled(source, offsetX, offsetY);
        }
        return target;
    }
    public static ProcessResult Process(string sourcePath, string outDir, bool replaceOriginal, string rule, string fillChoice, bool centered, bool png) {
        ProcessResult r = new ProcessResult { Source = sourcePath };
        string finalPath = "", tempPath = "";
        try {
            using (Image img = Image.FromFile(sourcePath)) {
                r.OldSize = img.Width + "×" + img.Height;
                bool hasAlpha = Image.IsAlphaPixelFormat(img.PixelFormat);
                // The named choices map to black, white or transparent; otherwise sources with
                // alpha get a transparent fill and others get white.
                Color fill = fillChoice == "黑色" ? Color.Black : fillChoice == "白色" ? Color.White : fillChoice == "透明" ? Color.Transparent : hasAlpha ? Color.Transparent : Color.White;
                int ox, oy;
                using (Bitmap target = Pad(img, fill, centered, rule, out ox, out oy)) {
                    // A transparent fill forces PNG for JPEG sources, because JPEG cannot store
                    // alpha.
                    string ext = png || (fill.A == 0 && (Path.GetExtension(sourcePath).Equals(".jpg", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(sourcePath).Equals(".jpeg", StringComparison.OrdinalIgnoreCase))) ? ".png" : Path.GetExtension(sourcePath).ToLowerInvariant();
                    string dir = replaceOriginal ? Path.GetDirectoryName(sourcePath) : outDir;
                    string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                    string dest = Path.Combine(dir, baseName + ext);
                    tempPath = dest + ".imagepad.tmp" + ext;
                    ImageFormat fmt = FormatFor(ext);
                    target.Save(tempPath, fmt);
                    // Reopens the saved file and compares its size with the rule's target
                    // recomputed from the source.
                    using (Image verify = Image.FromFile(tempPath)) if (verify.Width != Target(img.Width, rule) || verify.Height != Target(img.Height, rule)) throw new Exception("回读尺寸校验失败");
                    finalPath = dest;
                    r.NewSize = target.Width + "×" + target.Height;
                }
            }
            // Runs after img is disposed, because Image.FromFile keeps the source locked, which
            // matters when the original is overwritten.
            File.Copy(tempPath, finalPath, true); File.Delete(tempPath);
            r.Success = true; r.Message = "规则=" + rule + "；已保存并回读校验；" + finalPath;
        } catch (Exception ex) { r.Message = ex.Message; }
        return r;
    }
    /// <summary>
    /// Unrecognised extensions are encoded as PNG.
    /// </summary>
    private static ImageFormat FormatFor(string ext) { switch (ext) { case ".jpg": case ".jpeg": return ImageFormat.Jpeg; case ".bmp": return ImageFormat.Bmp; case ".gif": return ImageFormat.Gif; case ".tif": case ".tiff": return ImageFormat.Tiff; default: return ImageFormat.Png; } }
}
