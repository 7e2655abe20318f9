using System.Drawing;
using System.Runtime.InteropServices;
using NorneTra.Anh;

namespace NinePrinterServer.Core.Printing;

/// <summary>
/// Đọc ảnh (PNG/JPG/BMP/GIF…) trên máy chủ → AnhMau với điểm ảnh RGBA 8-bit mỗi kênh, từ trên xuống.
///
/// Windows (System.Drawing.Common). Trên nền tảng khác trả về null.
/// </summary>
public static class AnhWindows
{
    public static AnhMau? GiaiMa(byte[] duLieu)
    {
        // Check before any System.Drawing call, which is supported only on Windows.
        if (!OperatingSystem.IsWindows()) return null;

        // Bitmap giữ [Stream]; dispose cả hai.
        using var ms = new MemoryStream(duLieu);
        using var bmp = new Bitmap(ms);
        int w = bmp.Width, h = bmp.Height;

        var rect = new Rectangle(0, 0, w, h);
        // Chuyển về 32bppArgb để đọc đều 4 byte mỗi điểm ảnh.
        using var clone = bmp.Clone(rect, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = clone.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                  System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // GDI+ lưu BGRA, stride có thể có byte đệm cuối dòng — chép từng dòng, bỏ byte đệm.
            var row = new byte[data.Stride];
            // Output is tightly packed with no row padding, e.g. 100×50 gives 20000 bytes.
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                // Output offset uses w*4, not Stride, so padding bytes are dropped.
                for (int x = 0, o = y * w * 4; x < w; x++, o += 4)
                {
                    // Swap the B and R positions so the result is RGBA.
                    rgba[o]     = row[x * 4 + 2]; // R
                    rgba[o + 1] = row[x * 4 + 1]; // G
                    rgba[o + 2] = row[x * 4];     // B
                    rgba[o + 3] = row[x * 4 + 3]; // A
                }
            }
            return new AnhMau { Rong = w, Cao = h, Rgba = rgba };
        }
        finally
        {
            // Unlock even if copying throws; this runs before the using disposes the clone.
            clone.UnlockBits(data);
        }
    }
}
