using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NinePrinterServer.Core.HoTro;

/// <summary>Cài và cấu hình phần mềm hỗ trợ từ xa RustDesk cho máy trong quán.</summary>
public sealed class RustDeskCaiDat
{
    /// <summary>Tên dịch vụ cố định của RustDesk.</summary>
    public const string TenDichVu = "RustDesk";

    /// <summary>API trả thông tin bản phát hành mới nhất.</summary>
    private const string ApiBanMoiNhat = "https://api.github.com/repos/rustdesk/rustdesk/releases/latest";

    private const string TrangBanMoiNhat = "https://github.com/rustdesk/rustdesk/releases/latest";
    private static readonly HttpClient Http = TaoHttp();
    private readonly string _mayChu;
    private readonly string _key;
    private readonly string _matKhau;
    private readonly string _urlTai;
    private readonly IProgress<string> _log;

    public RustDeskCaiDat(string mayChu, string key, string matKhau, string urlTai, IProgress<string> log)
    {
        _mayChu = (mayChu ?? "").Trim();
        _key = (key ?? "").Trim();
        _matKhau = matKhau ?? "";
        _urlTai = (urlTai ?? "").Trim();
        _log = log;
        if (_mayChu.Length == 0) throw new ArgumentException("Chưa có địa chỉ máy chủ hỗ trợ.");
        if (_key.Length == 0) throw new ArgumentException("Chưa có Key máy chủ hỗ trợ.");
        if (_matKhau.Length < 6) throw new ArgumentException("Mật khẩu hỗ trợ từ xa phải có ít nhất 6 ký tự.");
        if (_mayChu.IndexOfAny(new[] { '"', '\\', ' ' }) >= 0 || _key.IndexOfAny(new[] { '"', '\\', ' ' }) >= 0
            || _matKhau.IndexOfAny(new[] { '"', ' ' }) >= 0)
            throw new ArgumentException("Máy chủ, Key hoặc mật khẩu hỗ trợ chứa ký tự không hợp lệ.");
    }

    public static string DuongDanExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), TenDichVu, "rustdesk.exe");

    public static bool DaCai => File.Exists(DuongDanExe);

    /// <summary>ID của máy, đọc qua --get-id, thử lại tối đa 5 lần.</summary>
    public static async Task<string> LayIdAsync(CancellationToken ct = default)
    {
        if (!DaCai) return "";
        for (var lan = 0; lan < 5; lan++)
        {
            var (_, ra) = await ChayLenhAsync(DuongDanExe, new[] { "--get-id" }, 15000, ct);
            var id = DongCuoi(ra);
            if (id.Length > 0) return id;
            await Task.Delay(2000, ct);
        }
        return "";
    }

    /// <summary>Chuỗi cấu hình dạng RustDesk mong đợi: JSON mã hoá Base64 an toàn cho URL, bỏ dấu =, đảo ngược.</summary>
    public static string TaoChuoiCauHinh(string mayChu, string key)
    {
        var json = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["host"] = mayChu, ["relay"] = mayChu, ["api"] = "", ["key"] = key,
        });
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var rev = b64.ToCharArray();
        Array.Reverse(rev);
        return new string(rev);
    }

    /// <summary>Tệp dấu ghi lại bộ máy chủ + Key + mật khẩu đã nạp thành công.</summary>
    private static string TepDanhDau => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "9pos", "hotrotuxa.dat");

    private static string TinhDau(string mayChu, string key, string matKhau) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{mayChu}\n{key}\n{matKhau}")));

    /// <summary>Cho biết bộ máy chủ + Key + mật khẩu này đã được nạp thành công trước đó (so với tệp dấu).</summary>
    public static bool DaDongBo(string mayChu, string key, string matKhau)
    {
        try
        {
            return File.Exists(TepDanhDau)
                && string.Equals(File.ReadAllText(TepDanhDau).Trim(), TinhDau(mayChu.Trim(), key.Trim(), matKhau), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void GhiDauDongBo()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TepDanhDau)!);
            File.WriteAllText(TepDanhDau, TinhDau(_mayChu, _key, _matKhau));
        }
        catch (Exception ex) { _log.Report("Không ghi được dấu đồng bộ: " + ex.Message); }
    }

    public async Task<RustDeskKetQua> ChayAsync(CancellationToken ct)
    {
        // Canh và đóng cửa sổ RustDesk bật lên trong lúc cài và cấu hình.
        _ = CanhDongCuaSoAsync(TimeSpan.FromMinutes(3), ct);
        if (DaCai) _log.Report("Phần mềm đã có trên máy, bỏ qua bước tải.");
        else await TaiVaCaiAsync(ct);

        // Đảm bảo dịch vụ tồn tại và đang chạy.
        await DamBaoDichVuAsync(ct);

        // Nạp máy chủ + Key trước khi đặt mật khẩu.
        var cauHinhOk = await NapCauHinhAsync(ct);

        _log.Report("Đặt mật khẩu...");
        var (_, raMk) = await ChayLenhAsync(DuongDanExe, new[] { "--password", _matKhau }, 30000, ct);
        // Mã thoát 0 chưa chắc đã đặt được: chỉ tin khi đầu ra có "Done".
        var matKhauOk = raMk.Contains("Done", StringComparison.OrdinalIgnoreCase);
        _log.Report(matKhauOk ? "Đã đặt mật khẩu." : "Chưa xác nhận được mật khẩu: " + (DongCuoi(raMk) is var s && s.Length > 0 ? s : "(không phản hồi)"));

        // Chỉ ghi dấu đồng bộ khi cả hai bước thành công.
        if (cauHinhOk && matKhauOk) GhiDauDongBo();

        _log.Report("Đọc ID...");
        var id = await LayIdAsync(ct);
        _log.Report(id.Length > 0 ? "ID: " + id : "Chưa đọc được ID.");

        // Thử kết nối TCP từ máy này tới máy chủ.
        var host = _mayChu.Split(':')[0];
        foreach (var cong in new[] { 21116, 21117 })
        {
            var mo = await ThuCongAsync(host, cong, ct);
            _log.Report(mo ? $"Kết nối tới máy chủ cổng {cong} OK" : $"KHÔNG kết nối được máy chủ cổng {cong} — mạng quán có thể đang chặn cổng này.");
        }

        DongCuaSoRustDesk();

        return new RustDeskKetQua(id, cauHinhOk, matKhauOk);
    }

    /// <summary>Đóng cửa sổ RustDesk đang mở (tắt nhẹ nhàng, không giết tiến trình); trả số cửa sổ đã đóng.</summary>
    public static int DongCuaSoRustDesk()
    {
        var n = 0;
        foreach (var p in Process.GetProcessesByName("rustdesk"))
        {
            using (p)
            {
                try
                {
                    if (p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow()) n++;
                }
                catch { /* tiến trình không có cửa sổ hoặc vừa tự thoát */ }
            }
        }
        return n;
    }

    /// <summary>Đóng cửa sổ RustDesk định kỳ trong khoảng thời gian cho trước.</summary>
    private static async Task CanhDongCuaSoAsync(TimeSpan thoiGian, CancellationToken ct)
    {
        var het = DateTime.UtcNow + thoiGian;
        while (DateTime.UtcNow < het)
        {
            DongCuaSoRustDesk();
            try { await Task.Delay(700, ct); } catch (OperationCanceledException) { break; }
        }
    }


    // ===== Kiểm tra riêng — không cài, không đổi gì =====

    public static Task<bool> DichVuChayAsync(CancellationToken ct = default) => DichVuDangChayAsync(ct);

    /// <summary>Thử kết nối tới máy chủ (bỏ phần ":cổng" nếu có) ở cổng cho trước.</summary>
    public static Task<bool> ThuKetNoiAsync(string mayChu, int cong, CancellationToken ct = default) =>
        ThuCongAsync(mayChu.Split(':')[0], cong, ct);

    private static async Task<bool> DichVuTonTaiAsync(CancellationToken ct)
    {
        var (ma, _) = await ChayLenhAsync("sc.exe", new[] { "query", TenDichVu }, 15000, ct);
        return ma == 0;
    }

    private static async Task<bool> DichVuDangChayAsync(CancellationToken ct)
    {
        var (ma, ra) = await ChayLenhAsync("sc.exe", new[] { "query", TenDichVu }, 15000, ct);
        return ma == 0 && Regex.IsMatch(ra, @"\b4\s+RUNNING\b", RegexOptions.IgnoreCase);
    }

    /// <summary>Nạp máy chủ + Key rồi đọc lại để xác nhận; nếu chưa đúng thì nạp từng mục một.</summary>
    private async Task<bool> NapCauHinhAsync(CancellationToken ct)
    {
        _log.Report("Nạp máy chủ " + _mayChu + " và Key...");
        var exe = DuongDanExe;
        var chuoi = TaoChuoiCauHinh(_mayChu, _key);
        if (!chuoi.Contains("--"))
        {
            await ChayLenhAsync(exe, new[] { "--config", chuoi }, 30000, ct);
            await Task.Delay(2000, ct); // chờ ghi cấu hình trước khi đọc lại
        }
        var dung = await CauHinhDungAsync(ct);
        if (!dung)
        {
            await ChayLenhAsync(exe, new[] { "--option", "custom-rendezvous-server", _mayChu }, 30000, ct);
            await ChayLenhAsync(exe, new[] { "--option", "relay-server", _mayChu }, 30000, ct);
            await ChayLenhAsync(exe, new[] { "--option", "key", _key }, 30000, ct);
            await Task.Delay(2000, ct);
        }
        var nap = await CauHinhDungAsync(ct);
        _log.Report(nap ? "Đã nạp và xác nhận máy chủ + Key." : "KHÔNG xác nhận được máy chủ + Key.");
        return nap;
    }

    private async Task<bool> CauHinhDungAsync(CancellationToken ct)
    {
        var exe = DuongDanExe;
        var (_, ra) = await ChayLenhAsync(exe, new[] { "--option", "custom-rendezvous-server" }, 30000, ct);
        var mayChu = DongCuoi(ra);
        var (_, raKey) = await ChayLenhAsync(exe, new[] { "--option", "key" }, 30000, ct);
        var key = DongCuoi(raKey);
        return string.Equals(mayChu, _mayChu, StringComparison.OrdinalIgnoreCase)
            && string.Equals(key, _key, StringComparison.Ordinal);
    }

    /// <summary>Thử mở kết nối TCP, hết hạn sau 3 giây.</summary>
    private static async Task<bool> ThuCongAsync(string host, int cong, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        using var han = CancellationTokenSource.CreateLinkedTokenSource(ct);
        han.CancelAfter(3000);
        try
        {
            await tcp.ConnectAsync(host, cong, han.Token);
            return true;
        }
        catch when (!ct.IsCancellationRequested) { return false; }
    }


    private async Task TaiVaCaiAsync(CancellationToken ct)
    {
        var url = _urlTai.Length > 0 ? _urlTai : await TimBanMoiNhatAsync(ct);
        // Lấy tên tệp từ URL nếu là .exe/.msi, nếu không dùng setup.exe.
        var ten = "setup.exe";
        try
        {
            var tenTrongUrl = Path.GetFileName(new Uri(url).LocalPath);
            if (tenTrongUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || tenTrongUrl.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) ten = tenTrongUrl;
        }
        catch (UriFormatException) { throw new InvalidOperationException("Link tải bộ cài không hợp lệ: " + url); }
        var tep = Path.Combine(Path.GetTempPath(), "9pos-hotro", "9pos-setup-" + ten);
        Directory.CreateDirectory(Path.GetDirectoryName(tep)!);

        _log.Report("Đang tải bộ cài...");
        await TaiFileAsync(url, tep, ct);

        _log.Report("Đang cài đặt (không cần bấm gì)...");
        if (tep.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            var (msiMa, _) = await ChayLenhAsync("msiexec.exe", new[] { "/i", tep, "/qn", "/norestart" }, 300000, ct);
            if (msiMa != 0 && msiMa != 3010) // 3010 = cần khởi động lại — vẫn coi là xong
                throw new InvalidOperationException($"Cài bằng MSI không thành công (mã {msiMa}).");
        }
        else
        {
            var psi = new ProcessStartInfo(tep) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("--silent-install");
            using (Process.Start(psi)) { }
        }
        for (var giay = 0; giay < 180 && !DaCai; giay++)
        {
            if (giay > 0 && giay % 15 == 0) _log.Report($"Vẫn đang cài... ({giay} giây)");
            await Task.Delay(1000, ct);
        }
        if (!DaCai) throw new InvalidOperationException("Cài đặt không thành công: không thấy phần mềm trong Program Files.");
        _log.Report("Đã cài đặt xong.");
        try { File.Delete(tep); } catch { }
    }

    private async Task<string> TimBanMoiNhatAsync(CancellationToken ct)
    {
        _log.Report("Tìm bản mới nhất...");
        try
        {
            using var resp = await Http.GetAsync(ApiBanMoiNhat, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
            {
                var ten = asset.GetProperty("name").GetString() ?? "";
                if (Regex.IsMatch(ten, @"x86_64\.exe$", RegexOptions.IgnoreCase))
                    return asset.GetProperty("browser_download_url").GetString() ?? "";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // API không trả lời: đọc tên bản từ chuyển hướng của trang bản mới nhất.
            _log.Report("Nguồn tải chính không trả lời (" + ex.Message + "), thử cách khác...");
        }
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("9PrinterServer");
        using var chuyen = await http.GetAsync(TrangBanMoiNhat, ct);
        var dich = chuyen.Headers.Location?.ToString() ?? "";
        var m = Regex.Match(dich, @"/tag/(v?)([0-9][0-9A-Za-z.\-]*)$");
        if (!m.Success)
            throw new InvalidOperationException("Không tìm được bộ cài mới nhất. Kiểm tra mạng Internet của máy.");
        var tag = m.Groups[1].Value + m.Groups[2].Value;       // "1.4.7" hoặc "v1.4.7"
        var phienBan = m.Groups[2].Value;
        return $"https://github.com/rustdesk/rustdesk/releases/download/{tag}/rustdesk-{phienBan}-x86_64.exe";
    }

    private async Task TaiFileAsync(string url, string tep, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var tong = resp.Content.Headers.ContentLength ?? 0;
        await using var luongTai = await resp.Content.ReadAsStreamAsync(ct);
        await using (var tepGhi = File.Create(tep))
        {
            var dem = 0L;
            var mocBao = 10;     // báo mỗi 10%
            var boDem = new byte[81920];
            int n;
            while ((n = await luongTai.ReadAsync(boDem, ct)) > 0)
            {
                await tepGhi.WriteAsync(boDem.AsMemory(0, n), ct);
                dem += n;
                if (tong > 0 && dem * 100 / tong >= mocBao)
                {
                    _log.Report($"Đã tải {dem * 100 / tong}%  ({dem / 1048576.0:0.0} / {tong / 1048576.0:0.0} MB)");
                    mocBao = (int)(dem * 100 / tong / 10 + 1) * 10;
                }
            }
            if (dem < 1000000) throw new InvalidOperationException($"File tải về quá nhỏ ({dem} byte), không phải bộ cài.");
        }
    }

    private async Task DamBaoDichVuAsync(CancellationToken ct)
    {
        for (var giay = 0; giay < 60 && !await DichVuTonTaiAsync(ct); giay++)
            await Task.Delay(1000, ct);

        if (!await DichVuTonTaiAsync(ct))
        {
            _log.Report("Tạo dịch vụ hỗ trợ từ xa...");
            await ChayLenhAsync(DuongDanExe, new[] { "--install-service" }, 60000, ct);
            for (var giay = 0; giay < 30 && !await DichVuTonTaiAsync(ct); giay++)
                await Task.Delay(1000, ct);
        }
        if (!await DichVuTonTaiAsync(ct)) throw new InvalidOperationException("Không tạo được dịch vụ hỗ trợ từ xa.");

        await ChayLenhAsync("sc.exe", new[] { "config", TenDichVu, "start=", "auto" }, 15000, ct);
        for (var lan = 0; lan < 12 && !await DichVuDangChayAsync(ct); lan++)
        {
            await ChayLenhAsync("sc.exe", new[] { "start", TenDichVu }, 15000, ct);
            await Task.Delay(5000, ct);
        }
        if (!await DichVuDangChayAsync(ct)) throw new InvalidOperationException("Dịch vụ hỗ trợ từ xa không khởi động được.");
        _log.Report("Dịch vụ hỗ trợ từ xa đang chạy, tự khởi động cùng Windows.");
        await Task.Delay(5000, ct); // chờ dịch vụ sẵn sàng
    }

    /// <summary>Chạy lệnh và trả (mã thoát, đầu ra + lỗi); quá thời gian thì giết tiến trình và trả -1.</summary>
    private static async Task<(int ma, string ra)> ChayLenhAsync(string file, IEnumerable<string> thamSo, int msToiDa, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var t in thamSo) psi.ArgumentList.Add(t);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Không chạy được " + Path.GetFileName(file));
        var docRa = p.StandardOutput.ReadToEndAsync();
        var docLoi = p.StandardError.ReadToEndAsync();
        using var han = CancellationTokenSource.CreateLinkedTokenSource(ct);
        han.CancelAfter(msToiDa);
        try { await p.WaitForExitAsync(han.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            return (-1, "");
        }
        // Luồng ra có thể vẫn mở sau khi tiến trình thoát: chỉ chờ thêm tối đa 3 giây.
        await Task.WhenAny(Task.WhenAll(docRa, docLoi), Task.Delay(3000, ct));
        var ra = docRa.IsCompletedSuccessfully ? docRa.Result : "";
        var loi = docLoi.IsCompletedSuccessfully ? docLoi.Result : "";
        return (p.ExitCode, ra + loi);
    }

    private static string DongCuoi(string s) =>
        s.Split('\n').Select(d => d.Trim()).LastOrDefault(d => d.Length > 0) ?? "";

    private static HttpClient TaoHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("9PrinterServer");
        return http;
    }
}
