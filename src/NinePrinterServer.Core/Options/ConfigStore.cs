using System.Text.Json;
using NinePrinterServer.Core.Security;

namespace NinePrinterServer.Core.Options;

/// <summary>Đọc/ghi agent.json (định dạng tương thích 9PrinterServer)</summary>
public static class ConfigStore
{
    public const string ThuMucMacDinh = @"C:\telritec\9PrinterServer";
    public const string ThuMucCu = @"C:\telritec\PrintServer";
    public static string DuongDanMacDinh => Path.Combine(ThuMucMacDinh, "agent.json");
    public static string DuongDanCu => Path.Combine(ThuMucCu, "agent.json");

    /// <summary>Đã chuyển cấu hình sang đâu (nếu vừa chuyển) — tầng trên ghi log giúm</summary>
    public static string? DaChuyenTu { get; private set; }

    /// <summary>
    /// Tìm agent.json theo thứ tự:
    /// 1. Tham số dòng lệnh
    /// 2. Biến môi trường ZALBERO_PS_CONFIG
    /// 3. Cạnh EXE
    /// 4. Mặc định — tự động chuyển từ C:\telritec\PrintServer, xem <see cref="DoiThuMucCu"/>
    /// </summary>
    public static string ResolvePath(string[]? args = null)
    {
        if (args is { Length: > 0 } && !string.IsNullOrWhiteSpace(args[0])) return DoiThuMucCu(args[0]);

        var e = Environment.GetEnvironmentVariable("ZALBERO_PS_CONFIG");
        if (!string.IsNullOrWhiteSpace(e)) return e;

        var canh = Path.Combine(AppContext.BaseDirectory, "agent.json");
        if (File.Exists(canh)) return canh;

        return DoiThuMucCu(DuongDanCu);
    }

    /// <summary>
    /// Quy tắc vị trí cấu hình CỐ ĐỊNH và mặc định: <c>C:\telritec\9PrinterServer\agent.json</c>.
    /// Máy của 9PrinterServer cũ (<c>C:\telritec\PrintServer</c>) tự động dời sang vị trí mới khi Agent
    /// khởi động lần đầu, KHÔNG cần sửa bằng tay và KHÔNG cần dòng lệnh.
    /// Thư mục cũ đã dời xong thì để yên — không xoá, không tạo lại vỏ.
    /// </summary>
    public static string DoiThuMucCu(string duongDan)
    {
        try
        {
            var full = Path.GetFullPath(duongDan);
            var thuMuc = Path.GetDirectoryName(full) ?? "";
            if (!string.Equals(thuMuc.TrimEnd('\\', '/'), ThuMucCu, StringComparison.OrdinalIgnoreCase)) return duongDan;

            var moi = Path.Combine(ThuMucMacDinh, Path.GetFileName(full));
            // Chưa có cấu hình ở vị trí mới mà nơi cũ có ⇒ chép sang; thư mục cũ để yên
            if (!File.Exists(moi) && File.Exists(full))
            {
                Directory.CreateDirectory(ThuMucMacDinh);
                File.Copy(full, moi, overwrite: false);
                DaChuyenTu = full;
            }
            return moi;
        }
        catch
        {
            return duongDan; // không chuyển được thì dùng tạm nơi cũ
        }
    }

    /// <summary>
    /// Lý do agent.json đang không đọc được (vd: sai cú pháp) hoặc không ghi lại được.
    /// </summary>
    public static string? LoiDocGanNhat { get; private set; }

    /// <summary>Đọc file; thiếu bí mật thì tự sinh một lần và ghi lại</summary>
    public static AgentOptions Load(string path)
    {
        var opt = LoadThuan(path, out var hong);

        bool sua = false;
        if (string.IsNullOrWhiteSpace(opt.MaMay))
        {
            // Sinh MỘT lần rồi giữ mãi. Đừng sửa nếu đã sinh.
            opt.MaMay = NinePrinterServer.Core.Data.PrintServerRepository.SinhMaMay(6);
            sua = true;
        }

        if (string.IsNullOrWhiteSpace(opt.CapNhatUrlXml))
        {
            opt.CapNhatUrlXml = "https://telritec.vn/update_winapp/printserver_update.xml";
            sua = true;
        }

        if (sua && !hong)
        {
            try { Save(path, opt); }
            catch (Exception ex)
            {
                LoiDocGanNhat = "Không ghi được agent.json — mã máy/cấu hình vừa sinh sẽ bị sinh lại ở lần chạy sau. Lỗi: " + ex.Message;
            }
        }
        return opt;
    }

    private static AgentOptions LoadThuan(string path, out bool hong)
    {
        hong = false;
        LoiDocGanNhat = null;
        if (!File.Exists(path)) return new AgentOptions();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path), DocOpt);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Agent", out var ag))
                return JsonSerializer.Deserialize<AgentOptions>(ag, JsonOpt) ?? new AgentOptions();
            return JsonSerializer.Deserialize<AgentOptions>(root, JsonOpt) ?? new AgentOptions();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            hong = true;
            var ban = path + ".hong-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try { File.Copy(path, ban, overwrite: false); } catch { ban = ""; }

            LoiDocGanNhat = "agent.json sai cú pháp — đang chạy bằng cấu hình mặc định, file KHÔNG bị ghi đè"
                + (ban.Length > 0 ? " (bản sao: " + Path.GetFileName(ban) + ")" : "")
                + ". Lỗi: " + ex.Message;
            return new AgentOptions();
        }
    }

    public static void Save(string path, AgentOptions opt)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var wrapper = new Dictionary<string, object?> { ["Agent"] = opt };
        File.WriteAllText(path, JsonSerializer.Serialize(wrapper, JsonOpt));
    }

    /// <summary>
    /// Lấy chuỗi kết nối SQL — tự phục hồi định dạng cũ.
    /// <list type="bullet">
    /// <item><c>ConnProtected</c> (DPAPI) → giải mã trực tiếp, giữ trong RAM</item>
    /// <item><c>ConnEnc</c> (cũ) → giải mã rồi
    ///       ghi lại <c>ConnProtected</c> và XÓA <c>ConnEnc</c></item>
    /// </list>
    /// </summary>
    public static ConnResult ResolveConn(string path, AgentOptions opt)
    {
        var deMay = opt.ChiUserHienTai;
        if (!string.IsNullOrWhiteSpace(opt.ConnProtected))
        {
            try { return new(ConnectionProtector.Unprotect(opt.ConnProtected, deMay)); }
            catch (Exception ex) { return new("", Loi: ex.Message); }
        }
        if (!string.IsNullOrWhiteSpace(opt.ConnEnc))
        {
            try
            {
                var plain = ConnectionProtector.ImportDecrypt(opt.ConnEnc, null);
                opt.ConnProtected = ConnectionProtector.Protect(plain, deMay);
                opt.ConnEnc = "";
                Save(path, opt);
                return new(plain, VuaNang: true);
            }
            catch (Exception ex) { return new("", Loi: ex.Message); }
        }
        return new("");
    }

    public static string SetConnPlaintext(string path, AgentOptions opt, string plaintext)
    {
        var thuan = plaintext.Trim();
        if (thuan.Length == 0) throw new ArgumentException("Chuỗi kết nối trống.", nameof(plaintext));

        opt.ConnProtected = ConnectionProtector.Protect(thuan, opt.ChiUserHienTai);
        opt.ConnEnc       = "";
        Save(path, opt);

        var doc = Load(path);
        var giai = ConnectionProtector.Unprotect(doc.ConnProtected, doc.ChiUserHienTai);
        if (giai != thuan)
            throw new InvalidOperationException("Ghi được file nhưng đọc lại không khớp. Kiểm tra quyền ghi lên: " + path);

        return giai;
    }

    /// <summary>
    /// Cập nhật chuỗi kết nối từ app web: giải mã <paramref name="connEnc"/> bằng
    /// <paramref name="keyBase64"/>, rồi mã hóa lại bằng DPAPI và lưu.
    /// </summary>
    public static string SetConnFromWeb(string path, AgentOptions opt,
        string connEnc, string keyBase64)
    {
        var plain = ConnectionProtector.ImportDecrypt(connEnc.Trim(), keyBase64);
        return SetConnPlaintext(path, opt, plain);
    }

    private static readonly JsonSerializerOptions JsonOpt = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    // Bỏ qua ghi chú và dấu phẩy thừa khi đọc agent.json.
    private static readonly JsonDocumentOptions DocOpt = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
