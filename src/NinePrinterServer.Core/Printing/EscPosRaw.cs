using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace NinePrinterServer.Core.Printing;

/// <summary>
/// Gửi byte ESC/POS THÔ ra máy in (vd cắt giấy, mở két, phiếu đã dựng sẵn).
///
/// Hai đường:
///   • Tên máy in Windows → RAW qua spooler (winspool.drv).
///   • Địa chỉ IP → TCP thẳng, mặc định cổng 9100 (cổng RAW).
/// </summary>
public static class EscPosRaw
{
    public enum Kieu { MayInWindows, Ip }

    // Dạng IPv4, tùy chọn kèm :cổng.
    private static readonly Regex RxIp = new(@"^\d{1,3}(\.\d{1,3}){3}(:\d{1,5})?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public sealed record KetQua(bool Ok, string? Message);

    /// <summary>
    /// true = giá trị nhập là địa chỉ IP (kèm cổng tùy chọn).
    /// Còn lại coi là tên máy in Windows.
    /// </summary>
    public static bool LaDiaChiIp(string dich) => RxIp.IsMatch((dich ?? "").Trim());

    // ─────────────────────────────────── MÃ HEX ───────────────────────────────────

    /// <summary>
    /// Số byte tối đa của một lệnh hex nhập tay.
    /// </summary>
    public const int LenhHexToiDa = 32;

    /// <summary>
    /// Đọc chuỗi "1B 42 03 02", "0x1B,0x42", "1b4203" thành byte. Lỗi trả về bằng tiếng Việt qua <paramref name="loi"/>.
    /// </summary>
    public static byte[]? DocHex(string? s, out string? loi)
    {
        loi = null;
        var ra = new List<byte>();
        foreach (var mot in (s ?? "").Split(new[] { ' ', ',', ';', '-', '\t', '\r', '\n' },
                                            StringSplitOptions.RemoveEmptyEntries))
        {
            var x = mot.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? mot[2..] : mot;
            if (x.Length == 0 || x.Length > 2 && x.Length % 2 != 0)
            {
                loi = $"\"{mot}\" không phải số hex — viết từng byte 2 chữ số, cách nhau bằng dấu cách, vd 1B 42 03 02";
                return null;
            }
            for (int i = 0; i < x.Length; i += 2)
            {
                var doi = x.Length == 1 ? x : x.Substring(i, 2);
                if (!byte.TryParse(doi, System.Globalization.NumberStyles.AllowHexSpecifier,
                                   System.Globalization.CultureInfo.InvariantCulture, out var b))
                {
                    loi = $"\"{mot}\" không phải số hex — chỉ dùng 0-9 và A-F, vd 1B 42 03 02";
                    return null;
                }
                ra.Add(b);
            }
        }
        if (ra.Count > LenhHexToiDa)
        {
            loi = $"lệnh dài {ra.Count} byte — tối đa {LenhHexToiDa}";
            return null;
        }
        return ra.ToArray();
    }

    /// <summary>Hiển thị lại hex chuẩn "1B 42 03 02".</summary>
    public static string SangHex(byte[] b) => string.Join(" ", b.Select(x => x.ToString("X2")));

    /// <summary>
    /// Mỗi đích (kiểu + tên, không phân biệt hoa thường) một khóa — không để hai lượt gửi xen kẽ trên cùng máy in.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _khoa = new();

    /// <summary>
    /// Gửi <paramref name="data"/> ra đích in, lặp <paramref name="soBan"/> lần (tối thiểu 1); chỉ bản cuối gắn
    /// <paramref name="lenhCuoi"/>. Mỗi đích chỉ một lượt gửi cùng lúc.
    /// </summary>
    /// <param name="msNghiGiuaPhieu">Nghỉ giữa các bản và sau lượt gửi, trước khi nhả máy in cho lượt kế. 0 = không nghỉ.</param>
    /// <param name="msKetNoi">Thời hạn kết nối TCP (tối thiểu 200 ms).</param>
    /// <param name="msGui">Thời hạn ghi dữ liệu lên TCP (tối thiểu 200 ms).</param>
    public static async Task<KetQua> GuiAsync(Kieu kieu, string? dich, byte[] data, int soBan,
        int msNghiGiuaPhieu, int msKetNoi, int msGui,
        CancellationToken ct, string tenTaiLieu = "NinePos KDS", byte[]? lenhCuoi = null)
    {
        dich = (dich ?? "").Trim();
        if (dich.Length == 0) return new(false, "chưa khai đích in");
        if (data is null || data.Length == 0) return new(false, "không có byte nào để in");

        // Nối lệnh cuối (vd cắt giấy) vào sau dữ liệu của bản cuối.
        byte[] banCuoi = data;
        if (lenhCuoi is { Length: > 0 })
        {
            banCuoi = new byte[data.Length + lenhCuoi.Length];
            Buffer.BlockCopy(data, 0, banCuoi, 0, data.Length);
            Buffer.BlockCopy(lenhCuoi, 0, banCuoi, data.Length, lenhCuoi.Length);
        }

        // Xếp hàng theo máy in.
        var khoa = _khoa.GetOrAdd(kieu.ToString() + "|" + dich.ToLowerInvariant(), _ => new SemaphoreSlim(1, 1));
        await khoa.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            int n = Math.Max(1, soBan);
            for (int i = 0; i < n; i++)
            {
                var b = i == n - 1 ? banCuoi : data; // chỉ bản cuối gắn lệnh cuối
                KetQua kq = kieu == Kieu.Ip
                    ? await GuiIpAsync(dich, b, msKetNoi, msGui, ct).ConfigureAwait(false)
                    : await Task.Run(() => GuiMayInWindows(dich, b, tenTaiLieu), ct).ConfigureAwait(false);
                if (!kq.Ok)
                {
                    return kq;
                }
                if (i < n - 1) await NghiAsync(msNghiGiuaPhieu, ct).ConfigureAwait(false);
            }
            return new(true, dich);
        }
        finally
        {
            // Nghỉ thêm trước khi cho lượt kế dùng máy in.
            await NghiAsync(msNghiGiuaPhieu, CancellationToken.None).ConfigureAwait(false);
            khoa.Release();
        }
    }

    // Nghỉ ms mili-giây; hủy hoặc lỗi thì bỏ qua.
    private static async Task NghiAsync(int ms, CancellationToken ct)
    {
        try
        {
            int nghi = Math.Max(0, ms);
            if (nghi > 0) await Task.Delay(nghi, ct).ConfigureAwait(false);
        }
        catch { }
    }

    private static async Task<KetQua> GuiIpAsync(string dich, byte[] data, int msKetNoi, int msGui, CancellationToken ct)
    {
        var (ip, cong) = TachCong(dich);
        using var tcp = new TcpClient { NoDelay = true };
        try
        {
            // Khi đóng, chờ tối đa 3 s để byte còn lại kịp gửi hết tới máy in.
            tcp.LingerState = new LingerOption(true, 3);

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(Math.Max(200, msKetNoi));
                try { await tcp.ConnectAsync(ip, cong, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return new(false, $"không kết nối được {ip}:{cong} — kiểm tra máy in đã bật và cùng mạng");
                }
            }

            using var ns = tcp.GetStream();
            using var ctsGui = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ctsGui.CancelAfter(Math.Max(200, msGui));   // hết hạn ghi = máy in có thể kẹt giấy
            await ns.WriteAsync(data, ctsGui.Token).ConfigureAwait(false);
            await ns.FlushAsync(ctsGui.Token).ConfigureAwait(false);
            return new(true, $"{ip}:{cong}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(false, $"gửi dữ liệu tới {ip}:{cong} quá lâu — máy in có thể đang kẹt giấy");
        }
        catch (SocketException ex)
        {
            return new(false, $"{ip}:{cong} — {ex.SocketErrorCode}");
        }
        catch (Exception ex)
        {
            return new(false, $"{ip}:{cong} — {ex.Message}");
        }
    }

    /// <summary>
    /// Tách ip:port nếu người dùng khai cả cổng; không có hoặc cổng sai thì dùng 9100 (cổng RAW).
    /// </summary>
    private static (string ip, int cong) TachCong(string dich)
    {
        int k = dich.LastIndexOf(':');
        if (k > 0 && int.TryParse(dich.AsSpan(k + 1), out var p) && p > 0 && p <= 65535)
            return (dich[..k], p);
        return (dich, 9100);
    }

    // ────────────────────────────── SPOOLER WINDOWS ──────────────────────────────

    /// <summary>Gửi thẳng byte RAW — spooler không định dạng lại, nên lệnh cắt/mở két giữ nguyên.</summary>
    private static KetQua GuiMayInWindows(string tenMayIn, byte[] data, string tenTaiLieu)
    {
        if (!OpenPrinter(tenMayIn, out var h, IntPtr.Zero) || h == IntPtr.Zero)
            return new(false, $"không mở được máy in \"{tenMayIn}\" — {LoiHeDieuHanh()} (kiểm tra tên máy in, và user chạy 9PrinterServer có thấy máy in này không)");

        // pDatatype = "RAW": spooler chuyển nguyên byte tới máy in.
        var di = new DOCINFOW { pDocName = string.IsNullOrWhiteSpace(tenTaiLieu) ? "NinePos" : tenTaiLieu,
            pOutputFile = null, pDatatype = "RAW" };

        bool docMo = false, trangMo = false, xong = false;
        IntPtr boDem = IntPtr.Zero;
        try
        {
            if (!StartDocPrinter(h, 1, ref di))
                return new(false, $"\"{tenMayIn}\" không nhận lệnh in — {LoiHeDieuHanh()}");
            docMo = true;

            if (!StartPagePrinter(h))
                return new(false, $"\"{tenMayIn}\" không mở được trang in — {LoiHeDieuHanh()}");
            trangMo = true;

            boDem = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, boDem, data.Length);

            int daGui = 0;
            while (daGui < data.Length)
            {
                if (!WritePrinter(h, IntPtr.Add(boDem, daGui), data.Length - daGui, out int soGhi))
                    return new(false, $"\"{tenMayIn}\" ghi lỗi ở byte {daGui}/{data.Length} — {LoiHeDieuHanh()}");
                if (soGhi <= 0)
                    // Driver trả 0 mà không báo lỗi → ghi tiếp chỉ là vòng lặp chết.
                    return new(false, $"\"{tenMayIn}\" nhận 0 byte ở {daGui}/{data.Length} — máy in có thể đang kẹt giấy hoặc tắt");
                daGui += soGhi;
            }
            xong = true;
            return new(true, tenMayIn);
        }
        catch (Exception ex)
        {
            return new(false, $"\"{tenMayIn}\" — {ex.Message}");
        }
        finally
        {
            if (boDem != IntPtr.Zero) Marshal.FreeHGlobal(boDem);
            // In hỏng giữa chừng → AbortPrinter để spooler bỏ lệnh dở dang; xong trọn vẹn mới EndPage/EndDoc.
            if (docMo && !xong) AbortPrinter(h);
            else { if (trangMo) EndPagePrinter(h); if (docMo) EndDocPrinter(h); }
            ClosePrinter(h);
        }
    }

    private static string LoiHeDieuHanh() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string tenMayIn, out IntPtr h, IntPtr macDinh);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr h, int muc, ref DOCINFOW thongTin);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr h, IntPtr byteGui, int soByte, out int daGhi);

    // DOC_INFO_1 bản Unicode.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
    }
}
