using System.Text.Json.Serialization;

namespace NinePrinterServer.Core.Options;

/// <summary>Cấu hình của 9PrinterServer (khối "Agent" trong agent.json).</summary>
public sealed class AgentOptions
{
    // ── Hàng đợi in ──
    public string AgentId { get; set; } = "";
    public string StoreId { get; set; } = "";
    /// <summary>Chỉ lấy job của StoreId này.</summary>
    public bool LocTheoStoreID { get; set; }
    /// <summary>Mã máy, sinh một lần khi đọc cấu hình.</summary>
    public string MaMay { get; set; } = "";
    public int PollingMs { get; set; } = 1000;
    public int MaxAttempts { get; set; } = 3;
    /// <summary>Job kẹt ở 'printing' quá số phút này thì thu hồi (0 = tắt).</summary>
    public int ThuHoiJobKetPhut { get; set; } = 5;
    /// <summary>Thư mục ghi tệp lỗi (trống = thư mục tạm).</summary>
    public string? PngLogDir { get; set; }

    // ── Mẫu in ──
    /// <summary>Thư mục mẫu .9rp (trống = mau-9report cạnh chương trình).</summary>
    public string TemplateDir { get; set; } = "";
    [JsonIgnore]
    public string TemplateDirThucTe => string.IsNullOrWhiteSpace(TemplateDir)
        ? Path.Combine(AppContext.BaseDirectory, "mau-9report")
        : Environment.ExpandEnvironmentVariables(TemplateDir.Trim());
    /// <summary>Tên mẫu → mẫu .9rp dùng thay.</summary>
    public Dictionary<string, string> DoiMau9Report { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // ── Chuỗi kết nối ──
    public string ConnProtected { get; set; } = "";
    public string ConnEnc { get; set; } = "";
    /// <summary>DPAPI chỉ cho user Windows đang đăng nhập.</summary>
    public bool ChiUserHienTai { get; set; }
    public string CapNhatUrlXml { get; set; } = "";

    // ── IP quán ──
    public bool CapNhatIpQuan { get; set; } = true;
    public bool IpDoQuaSql { get; set; } = true;
    /// <summary>Dịch vụ dò IP công cộng (trống = danh sách mặc định).</summary>
    public List<string> IpDichVuDo { get; set; } = new();
    public int IpKiemTraPhut { get; set; } = 5;
    public int IpKiemTraGiay { get; set; } = 300;
    public int IpLamTuoiGio { get; set; } = 6;
    public int IpGiuGio { get; set; } = 48;
    public int IpTimeoutGiay { get; set; } = 6;
    public int IpConnectTimeoutGiay { get; set; } = 5;
    public int IpTimeoutMoiLanGiay { get; set; } = 30;
    public int IpWatchdogGiay { get; set; } = 600;
}

/// <summary>Chuỗi kết nối đã giải; VuaNang = vừa nâng ConnEnc lên ConnProtected; Loi khác null khi không giải được.</summary>
public sealed record ConnResult(string Conn, bool VuaNang = false, string? Loi = null);
