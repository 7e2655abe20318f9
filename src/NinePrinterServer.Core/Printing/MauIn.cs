using System.Text.Json;
using NinePrinterServer.Core.Options;
using NorneTra.ChuyenFrx;

namespace NinePrinterServer.Core.Printing;

/// <summary>
/// Vòng đời mẫu .9rp ở phía chạy máy in: chọn theo job, chép mẫu gốc để bù sót và chuyển mẫu.
///
/// PrinterServer in đúng mẫu .9rp có sẵn theo MauPhieuIn; thiếu .9rp thì báo lỗi, không tự chuyển.
/// Việc chép mẫu gốc vẫn ở đây: thư mục mẫu đích được giữ khớp bản chuẩn bằng hash và các mẫu
/// bị xóa được chép lại. Hàm chuyển .frx → .9rp giữ lại cho các công cụ dùng.
/// </summary>
public static class MauIn
{
    /// <summary>Thư mục con chứa bản gốc, nằm cạnh chương trình.</summary>
    public const string ThuMucMauGoc = "mau-9report-goc";
    /// <summary>Tệp ghi nhớ trong thư mục mẫu đích: ánh xạ tên tệp → hash.</summary>
    public const string TepGhiNhoGoc = ".9report-goc.json";
    /// <summary>Bảng hash các bản chuẩn CŨ của mẫu gốc (đặt trong thư mục mẫu gốc).</summary>
    public const string TepBanGocCu = "ban-goc-cu.json";
    /// <summary>Bảng hash các .frx CHUẨN (đặt trong thư mục mẫu gốc): .frx khớp bảng này coi là chưa sửa.</summary>
    public const string TepFrxChuan = "frx-chuan.json";
    /// <summary>Bảng tên mẫu cũ → tên báo cáo 9Report mới.</summary>
    public static readonly IReadOnlyDictionary<string, string> TenCu =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["in-ma-vach-40x30"]               = "rptInMaVach",
            ["ma-hoi-vien-40x30"]              = "rptMaHoiVien",
            ["che-bien-80"]                    = "rptPhieuCheBien",
            ["che-bien-tung-mon"]              = "rptPhieuCheBien_CatNho",
            ["picklist-80"]                    = "rptPhieuCheBien_Picklist",
            ["chuyen-ban-80"]                  = "rptPhieuChuyenBan",
            ["gop-ban-80"]                     = "rptPhieuGopBan",
            ["kiem-sl-80"]                     = "rptPhieuKiemSL",
            ["nap-rut-tien-80"]                = "rptPhieuNapRutTien",
            ["nhac-bep-80"]                    = "rptPhieuNhacBep",
            ["nhap-kho-a4"]                    = "rptPhieuNhapKho",
            ["hoa-don-xem-truoc-a4"]           = "rptPhieuPreviewHD",
            ["hoa-don-gtgt-a4"]                = "rptPhieuPreviewHD_DN",
            ["hoa-don-ban-hang-a4"]            = "rptPhieuPreviewHD_HKD",
            ["hoa-don-gtgt-khong-giam-thue-a4"]= "rptPhieuPreviewHD_KoGiamThue",
            ["phieu-ban-hang-a4"]              = "rptPhieuPreviewHD_KoGiamThue1",
            ["hoa-don-norvovo-a4"]               = "rptPhieuPreviewHD_KoGiamThue_NORVOVO",
            ["qr-thanh-toan-80"]               = "rptPhieuQR_Order",
            ["qr-photobooth-80"]               = "rptPhieuQR_PTB",
            ["qr-thanh-toan-so-80"]            = "rptPhieuQR_SO",
            ["tach-mon-80"]                    = "rptPhieuTachMon",
            ["tam-tinh-80"]                    = "rptPhieuTamTinh",
            ["tam-tinh-qr-80"]                 = "rptPhieuTamTinh_QR",
            ["tem-nhan-40x30"]                 = "rptPhieuTemNhan",
            ["tem-nhan-so-40x30"]              = "rptPhieuTemNhan_SO",
            ["thanh-toan-80"]                  = "rptPhieuThanhToan",
            ["thanh-toan-gm-80"]               = "rptPhieuThanhToan_GM",
            ["thanh-toan-80-khong-qr"]         = "rptPhieuThanhToan_NoQR",
            ["thanh-toan-so-80"]               = "rptPhieuThanhToan_SO",
            ["cho-thanh-toan-so-80"]           = "rptPhieuThanhToan_SO_Cash",
            ["so-nhan-mon-80"]                 = "rptPhieuThanhToan_SO_PICK",
            ["tra-mon-80"]                     = "rptPhieuTraMon",
            ["xuat-kho-a4"]                    = "rptPhieuXuatKho",
            ["in-lai-thanh-toan-80"]           = "rptRe_PhieuThanhToan",
            ["thanh-toan-da-xoa-80"]           = "rptRe_PhieuThanhToan_Xoa",
            ["tong-quan-a4"]                   = "rptTongQuan",
            ["thanh-toan-58"] = "rptPhieuThanhToan_58",
        };

    /// <summary>Thư mục con cất các tệp .9rp tên cũ sau khi đã chuyển sang tên mới.</summary>
    public const string ThuMucTenCu = "_mau-ten-cu";

    static MauIn()
    {
        // Cho NorneTra.ChuyenFrx giải mã ảnh bằng Windows nếu chưa có bộ giải mã nào được gắn.
        BoChuyenFrx.GiaiMaAnhKhac ??= AnhWindows.GiaiMa;
    }

    /// <summary>Thư mục mẫu gốc thực tế (mau-9report-goc cạnh chương trình).</summary>
    public static string ThuMucGocThucTe
        => Path.Combine(AppContext.BaseDirectory, ThuMucMauGoc);

    // ======== Chọn mẫu cho từng job ========

    /// <summary>
    /// Chọn tệp .9rp thực tế để in từ MauPhieuIn của job.
    /// Thứ tự: DoiMau9Report[tên] (nếu có ánh xạ và tệp .9rp tồn tại) → &lt;tên&gt;.9rp trong thư mục của job hoặc thư mục mẫu.
    /// Thiếu bản 9Report thì ném <see cref="ThieuMau9Report"/> (mang tên mẫu lẫn đường dẫn .9rp) để nơi gọi báo rõ.
    /// </summary>
    /// <param name="ghiChu">Khác null nếu có chú thích cần log (VD: ánh xạ DoiMau9Report không có tệp).</param>
    public static string ChonMau(string mauPhieuIn, AgentOptions opt, out string? ghiChu)
    {
        ghiChu = null;
        var mauCanChon = (mauPhieuIn ?? "").Trim();
        if (mauCanChon.Length == 0)
            throw new InvalidOperationException(
                "Job không ghi mẫu in (MauPhieuIn rỗng).");

        // Job ghi đường dẫn tuyệt đối → tìm trong thư mục của đường dẫn đó.
        string? thuMucJob = null;
        if (Path.IsPathRooted(mauCanChon))
        {
            thuMucJob = Path.GetDirectoryName(mauCanChon);
        }

        // Không có thư mục riêng → dùng thư mục mẫu trong cấu hình.
        var thuMucCan = thuMucJob ?? opt.TemplateDirThucTe;
        var tenFile = Path.GetFileName(mauCanChon);
        var coSo = Path.GetFileNameWithoutExtension(tenFile);

        // Áp ánh xạ DoiMau9Report trước; ánh xạ không có tệp thì ghi chú để log.
        string? doiMau = TimDoiMau(opt, coSo);
        if (!string.IsNullOrEmpty(doiMau))
        {
            if (!Path.HasExtension(doiMau)) doiMau += ".9rp";
            var duongDan = Path.IsPathRooted(doiMau)
                ? doiMau
                : Path.Combine(opt.TemplateDirThucTe, doiMau);
            if (LaMau9Report(duongDan) && File.Exists(duongDan)) return duongDan;
            ghiChu = $"DoiMau9Report[{coSo}] = \"{doiMau}\" không có trong thư mục mẫu — dùng {coSo}.9rp";
        }

        var diaChi9rp = Path.Combine(thuMucCan, coSo + ".9rp");
        if (File.Exists(diaChi9rp)) return diaChi9rp;

        throw new ThieuMau9Report(
            LaMau9Report(tenFile) ? tenFile : coSo + ".frx",
            diaChi9rp);
    }

    /// <summary>Đường dẫn có đuôi .9rp?</summary>
    public static bool LaMau9Report(string? duongDan)
        => duongDan != null && duongDan.EndsWith(".9rp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tên mẫu (không đuôi) → giá trị ánh xạ trong DoiMau9Report, hoặc null nếu không có ánh xạ
    /// hay ánh xạ chỉ trỏ tên cũ của chính mẫu này.</summary>
    private static string? TimDoiMau(AgentOptions opt, string coSo)
    {
        foreach (var cap in opt.DoiMau9Report)
        {
            var khoa = (cap.Key ?? "").Trim();
            if (khoa.EndsWith(".frx", StringComparison.OrdinalIgnoreCase)) khoa = khoa[..^4];
            if (!string.Equals(khoa, coSo, StringComparison.OrdinalIgnoreCase)) continue;

            var giaTri = (cap.Value ?? "").Trim();
            var tenTepGiaTri = Path.GetFileNameWithoutExtension(giaTri);
            if (TenCu.TryGetValue(tenTepGiaTri, out var ten9Moi) && string.Equals(ten9Moi, khoa, StringComparison.OrdinalIgnoreCase))
                return null;    // ánh xạ về tên cũ của chính mẫu mới → bỏ qua
            return giaTri;
        }
        return null;
    }

    // ======== Chuyển .frx → .9rp (giữ để các công cụ dùng) ========

    /// <summary>
    /// Mẫu .frx trong <paramref name="thuMucMau"/> CHƯA có .9rp.
    /// Trả đường dẫn tệp. Lỗi thư mục → danh sách rỗng.
    /// </summary>
    public static List<string> CanChuyen(string thuMucMau, AgentOptions? opt = null)
    {
        var ketQua = new List<string>();
        try
        {
            if (!Directory.Exists(thuMucMau)) return ketQua;
            foreach (var f in Directory.GetFiles(thuMucMau, "*.frx").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var coSo = Path.GetFileNameWithoutExtension(f);
                if (File.Exists(Path.Combine(thuMucMau, coSo + ".9rp"))) continue;

                // Đã ánh xạ sang mẫu .9rp khác có sẵn → không cần chuyển.
                if (opt != null)
                {
                    var doi = TimDoiMau(opt, coSo);
                    if (!string.IsNullOrEmpty(doi))
                    {
                        if (!Path.HasExtension(doi)) doi += ".9rp";
                        var duongDanMoi = Path.IsPathRooted(doi) ? doi : Path.Combine(thuMucMau, doi);
                        if (File.Exists(duongDanMoi)) continue;
                    }
                }
                ketQua.Add(f);
            }
        }
        catch { /* coi như không có gì */ }
        return ketQua;
    }

    /// <summary>
    /// Chuyển một tệp .frx → .9rp và ghi .9rp vào thư mục mẫu đích. Tên và dữ liệu mẫu lấy từ mẫu gốc
    /// nếu có (<see cref="ThongTinChuan"/>). Ném IOException nếu .9rp đích đã có và ghiDe=false.
    /// </summary>
    public static KetQuaChuyen ChuyenMot(string duongDanFrx, string thuMucMau, bool ghiDe = false)
    {
        var coSo = Path.GetFileNameWithoutExtension(duongDanFrx);
        var diaChi9rp = Path.Combine(thuMucMau, coSo + ".9rp");
        if (!ghiDe && File.Exists(diaChi9rp))
            throw new IOException(coSo + ".9rp đã có — không ghi đè.");
        var (ten, duLieuMau) = ThongTinChuan(coSo);
        var kq = BoChuyenFrx.ChuyenTep(duongDanFrx, ten, duLieuMau);
        Directory.CreateDirectory(thuMucMau);
        GhiAnToan(diaChi9rp, kq.Json);
        return kq;
    }

    /// <summary>Tên + tệp dữ liệu mẫu: lấy "ten" và "duLieuMau" từ .9rp gốc cùng tên nếu có;
    /// không có thì dùng tên cơ sở và <see cref="DuLieuMauGoiY"/>.</summary>
    internal static (string ten, string duLieuMau) ThongTinChuan(string coSo)
    {
        try
        {
            var duongDan = Path.Combine(ThuMucGocThucTe, coSo + ".9rp");
            if (File.Exists(duongDan))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(duongDan));
                var goc = doc.RootElement;
                string? tenGoc = goc.TryGetProperty("ten", out var te) && te.ValueKind == JsonValueKind.String
                    ? te.GetString()
                    : null;
                string? duLieuMau = goc.TryGetProperty("duLieuMau", out var dm) && dm.ValueKind == JsonValueKind.String
                    ? dm.GetString()
                    : null;
                return (string.IsNullOrWhiteSpace(tenGoc) ? coSo : tenGoc!, duLieuMau ?? DuLieuMauGoiY(coSo));
            }
        }
        catch { /* rơi về fallback */ }
        return (coSo, DuLieuMauGoiY(coSo));
    }

    /// <summary>Gợi ý tệp `duLieuMau` theo tên mẫu; mặc định "ban-hang.json".</summary>
    public static string DuLieuMauGoiY(string ten)
    {
        var ts = ten.ToLowerInvariant();
        foreach (var (key, f) in new[]
        {
            ("nhapkho", "nhap-kho.json"),
            ("xuatkho", "xuat-kho.json"),
            ("tongquan", "tong-quan.json"),
            ("chuyenban", "chuyen-ban.json"),
            ("gopban", "chuyen-ban.json"),
            ("tramon", "tra-mon.json"),
            ("naprut", "nap-rut.json"),
            ("hoivien", "hoi-vien.json"),
            ("mavach", "in-ma-vach.json"),
            ("qr_ptb", "qr-photobooth.json"),
            ("_hkd", "hoa-don-hkd.json"),
            ("previewhd", "hoa-don.json"),
        })
        {
            if (ts.Contains(key)) return f;
        }
        return "ban-hang.json";
    }

    // ======== Chép mẫu gốc ra thư mục mẫu đích (bù sót sau cập nhật) ========

    /// <inheritdoc cref="ChepMauGoc(string,out int,AgentOptions?)"/>
    public static int ChepMauGoc(string thuMucMau, AgentOptions? opt = null)
    {
        return ChepMauGoc(thuMucMau, out _, opt);
    }

    /// <summary>
    /// Chép mẫu gốc (mau-9report-goc cạnh chương trình) vào thư mục mẫu đích.
    ///  • Xóa .9rp tên cũ khỏi thư mục mẫu gốc; trong thư mục đích, .9rp tên cũ đã bị sửa được giữ lại dưới tên mới
    ///    (nếu tên mới chưa có), rồi tệp tên cũ được cất vào <see cref="ThuMucTenCu"/> trừ khi DoiMau9Report còn dùng nó.
    ///  • Tệp thiếu ở đích → chép (trừ khi .frx cùng tên đã bị sửa); tệp trùng hash → chỉ cập nhật ghi nhớ;
    ///    tệp khác hash mà khớp ghi nhớ hoặc bản chuẩn cũ → ghi đè bằng bản mới; sửa tay thì giữ nguyên.
    ///  • Duyệt hai nơi: các .9rp trong thư mục gốc và các .json trong du-lieu-mau.
    /// Trả số tệp đã chép; <paramref name="soCapNhat"/> = số tệp đã ghi đè.
    /// </summary>
    public static int ChepMauGoc(string thuMucMau, out int soCapNhat, AgentOptions? opt = null)
    {
        var soChep = 0;
        soCapNhat = 0;
        try
        {
            var thuMucGoc = ThuMucGocThucTe;
            if (!Directory.Exists(thuMucGoc) || string.IsNullOrWhiteSpace(thuMucMau)) return 0;
            // Thư mục đích chính là thư mục gốc → không chép.
            if (string.Equals(Path.GetFullPath(thuMucGoc).TrimEnd('\\', '/'), Path.GetFullPath(thuMucMau).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return 0;

            // Tệp ghi nhớ: ánh xạ tên tệp gốc → hash (SHA-256) sau lần đồng bộ trước.
            var tepGhiNho = Path.Combine(thuMucMau, TepGhiNhoGoc);
            var ghiNho = DocBangHash(tepGhiNho);
            var banChuanCu = DocBangHashCu(Path.Combine(thuMucGoc, TepBanGocCu));
            var frxChuan = DocBangHashCu(Path.Combine(thuMucGoc, TepFrxChuan));
            bool biDoiGhiNho = false;

            // Thư mục mẫu gốc không giữ .9rp theo tên cũ.
            foreach (var tenCu in TenCu.Keys)
            {
                var gocCu = Path.Combine(thuMucGoc, tenCu + ".9rp");
                if (File.Exists(gocCu))
                {
                    try { File.Delete(gocCu); } catch { /* bỏ qua */ }
                }
            }

            // Mẫu mới có ánh xạ DoiMau9Report trỏ tên cũ của chính nó và .9rp tên cũ còn ở đích.
            var mauCoSua = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (opt != null)
                foreach (var cap in opt.DoiMau9Report)
                {
                    var khoa = Path.GetFileNameWithoutExtension((cap.Key ?? "").Trim());
                    var giaTri = Path.GetFileNameWithoutExtension((cap.Value ?? "").Trim());
                    if (TenCu.TryGetValue(giaTri, out var moi) && string.Equals(moi, khoa, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(thuMucMau, giaTri + ".9rp")))
                        mauCoSua.Add(moi);
                }
            var mauDoiMau = TenMauDoiMau(opt);
            foreach (var cap in TenCu)                 // cap.Key = tên cũ, cap.Value = tên mới
            {
                var cu9rp = cap.Key + ".9rp";
                var oCu = Path.Combine(thuMucMau, cu9rp);               // .9rp tên cũ ở đích
                var oMoi = Path.Combine(thuMucMau, cap.Value + ".9rp");   // vị trí tên mới
                try
                {
                    if (!File.Exists(oCu)) continue;
                    var hashCu = Hash(oCu);
                    var daGhiNho = ghiNho.TryGetValue(cu9rp, out var hashGhiNho) && hashGhiNho == hashCu;
                    // Bản cũ đã bị sửa (không khớp ghi nhớ lẫn bản chuẩn cũ) → giữ nội dung dưới tên mới.
                    if (!(daGhiNho || (banChuanCu.TryGetValue(cu9rp, out var banCu) && banCu.Contains(hashCu))))
                    {
                        if (File.Exists(oMoi)) continue;
                        File.Copy(oCu, oMoi, overwrite: false);
                        soChep++;
                    }
                    // Cất tệp tên cũ, trừ khi DoiMau9Report còn dùng nó.
                    if (opt != null && !mauDoiMau.Contains(cap.Key))
                    {
                        var thuMucCat = Path.Combine(thuMucMau, ThuMucTenCu);
                        Directory.CreateDirectory(thuMucCat);
                        var noiCat = Path.Combine(thuMucCat, cu9rp);
                        if (File.Exists(noiCat)) noiCat = Path.Combine(thuMucCat, $"{cap.Key}-{DateTime.Now:yyyyMMdd-HHmmss}.9rp");
                        File.Move(oCu, noiCat, overwrite: false);
                        if (ghiNho.Remove(cu9rp)) biDoiGhiNho = true;          // tệp tên cũ đã cất → quên ghi nhớ
                    }
                }
                catch { /* bỏ qua một mẫu: không làm PrinterServer hỏng vì mẫu gốc */ }
            }

            foreach (var (thuMucNguon, thuMucDich, mauTep, tien) in new[] {
                (thuMucGoc, thuMucMau, "*.9rp", ""), (Path.Combine(thuMucGoc, "du-lieu-mau"), Path.Combine(thuMucMau, "du-lieu-mau"), "*.json", "du-lieu-mau/") })
            {
                if (!Directory.Exists(thuMucNguon)) continue;
                foreach (var nguon in Directory.GetFiles(thuMucNguon, mauTep))
                {
                    var tenTep = Path.GetFileName(nguon);
                    if (string.Equals(tenTep, TepBanGocCu, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(tenTep, TepFrxChuan, StringComparison.OrdinalIgnoreCase)) continue;   // khai báo, không phải bản chép
                    // .9rp tên cũ không chép ra đích.
                    if (tien.Length == 0 && TenCu.ContainsKey(Path.GetFileNameWithoutExtension(tenTep))) continue;
                    var dich = Path.Combine(thuMucDich, tenTep);
                    var khoa = tien + tenTep;
                    try
                    {
                        var hashGoc = Hash(nguon);
                        if (!File.Exists(dich))
                        {
                            // .frx cùng tên đã bị sửa → không chép .9rp gốc (trừ mẫu trong mauCoSua).
                            if (tien.Length == 0 && !mauCoSua.Contains(Path.GetFileNameWithoutExtension(tenTep)) && FrxDaSua(thuMucDich, tenTep, frxChuan)) continue;
                            Directory.CreateDirectory(thuMucDich);
                            File.Copy(nguon, dich, overwrite: false);
                            ghiNho[khoa] = hashGoc; biDoiGhiNho = true; soChep++;
                            continue;
                        }
                        var hashDich = Hash(dich);
                        if (hashDich == hashGoc)
                        {   // đích = mẫu gốc: chỉ bù ghi nhớ
                            if (!ghiNho.TryGetValue(khoa, out var hashDaNho) || hashDaNho != hashGoc)
                            { ghiNho[khoa] = hashGoc; biDoiGhiNho = true; }
                            continue;
                        }
                        // Khác hash: đè chỉ khi đích khớp ghi nhớ hoặc một bản chuẩn cũ.
                        var suaTay = !(ghiNho.TryGetValue(khoa, out var hashGhiNho) && hashGhiNho == hashDich)
                            && !(banChuanCu.TryGetValue(khoa, out var banCu) && banCu.Contains(hashDich));
                        if (suaTay) continue;   // chỉnh tay → giữ nguyên
                        File.Copy(nguon, dich, overwrite: true);
                        ghiNho[khoa] = hashGoc; biDoiGhiNho = true; soChep++;
                        soCapNhat++;
                    }
                    catch { /* bỏ qua một file: không làm PrinterServer hỏng vì mẫu chuẩn */ }
                }
            }
            if (biDoiGhiNho) GhiBangHash(tepGhiNho, ghiNho);
        }
        catch { /* thư mục sai/không truy cập được → bỏ qua, vẫn chạy bình thường */ }
        return soChep;
    }

    /// <summary>Tên tệp (không đuôi) mà DoiMau9Report đang trỏ tới, trừ ánh xạ chỉ trỏ tên cũ của chính mẫu mới.</summary>
    private static HashSet<string> TenMauDoiMau(AgentOptions? opt)
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (opt == null) return s;
        foreach (var cap in opt.DoiMau9Report)
        {
            var khoa = Path.GetFileNameWithoutExtension((cap.Key ?? "").Trim());
            var giaTri = Path.GetFileNameWithoutExtension((cap.Value ?? "").Trim());
            if (giaTri.Length == 0) continue;
            if (TenCu.TryGetValue(giaTri, out var moi) && string.Equals(moi, khoa, StringComparison.OrdinalIgnoreCase))
                continue;
            s.Add(giaTri);
        }
        return s;
    }

    /// <summary>.frx cùng tên với mẫu .9rp có ở thư mục đích và không khớp bản .frx chuẩn nào?</summary>
    private static bool FrxDaSua(string thuMucMau, string ten9rp, Dictionary<string, HashSet<string>> frxChuan)
    {
        var frx = Path.Combine(thuMucMau, Path.GetFileNameWithoutExtension(ten9rp) + ".frx");
        if (!File.Exists(frx)) return false;
        return !(frxChuan.TryGetValue(Path.GetFileName(frx), out var banChuan) && banChuan.Contains(Hash(frx)));
    }

    /// <summary>
    /// SHA-256 hex của tệp, bỏ mọi ký tự CR để hash không phụ thuộc kiểu xuống dòng.
    /// </summary>
    internal static string Hash(string f)
    {
        var b = File.ReadAllBytes(f);
        var i = 0;
        for (var k = 0; k < b.Length; k++)
            if (b[k] != 13) b[i++] = b[k];        // ghi đè trên chính mảng
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(b, 0, i));   // chỉ băm phần đã dồn
    }

    /// <summary>Đọc bảng "tên tệp → {các hash chuẩn}" (rỗng nếu thiếu hoặc hỏng).</summary>
    private static Dictionary<string, HashSet<string>> DocBangHashCu(string f)
    {
        var m = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(f)) return m;
            var doc = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(f));
            if (doc != null) foreach (var (khoa, c) in doc) m[khoa] = new HashSet<string>(c ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { /* mất bảng → không đè bất kỳ file nào tự động (mặc định an toàn) */ }
        return m;
    }

    /// <summary>Đọc tệp ghi nhớ ánh xạ tên tệp gốc → hash chuẩn (rỗng nếu chưa có).</summary>
    private static Dictionary<string, string> DocBangHash(string f)
    {
        try
        {
            if (File.Exists(f))
            {
                var doc = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f));
                return doc != null ? new Dictionary<string, string>(doc, StringComparer.OrdinalIgnoreCase)
                                   : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { /* tệp ghi nhớ hỏng → bắt đầu lại từ rỗng */ }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Ghi tệp ghi nhớ (ẩn) vào thư mục mẫu đích.</summary>
    private static void GhiBangHash(string f, Dictionary<string, string> d)
    {
        try
        {
            GhiAnToan(f, JsonSerializer.Serialize(new SortedDictionary<string, string>(d, StringComparer.OrdinalIgnoreCase),
                new JsonSerializerOptions { WriteIndented = true }), an: true);
        }
        catch { /* không ghi được → lần sau dò lại ban đầu (an toàn) */ }
    }

    // Ghi AN TOÀN: ghi ra tệp .tmp rồi Move thay thế (thử lại tối đa 3 lần khi tệp đang bị giữ).
    internal static void GhiAnToan(string p, string noiDung, bool an = false)
    {
        var moi = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(moi, noiDung, new System.Text.UTF8Encoding(false));
            if (File.Exists(p))
            {
                // Bỏ thuộc tính ẩn/chỉ đọc để Move ghi đè được.
                try { File.SetAttributes(p, FileAttributes.Normal); } catch { /* bỏ qua */ }
            }
            var lan = 1;
            while (true)
            {
                try { File.Move(moi, p, overwrite: true); break; }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && lan < 3)
                { Thread.Sleep(150 * lan); lan++; }
            }
            if (an)
            {
                try { File.SetAttributes(p, File.GetAttributes(p) | FileAttributes.Hidden); }
                catch { /* bỏ qua */ }
            }
        }
        finally
        {
            // Dọn tệp tạm nếu còn sót.
            try { if (File.Exists(moi)) File.Delete(moi); } catch { /* bỏ qua */ }
        }
    }
}

/// <summary>
/// Không tìm thấy bản 9Report (.9rp) của mẫu in → không in được.
/// TenMau = tên mẫu đang cần in, DuongDan9rp = đường dẫn .9rp đang kỳ vọng.
/// </summary>
public sealed class ThieuMau9Report : Exception
{
    public string TenMau { get; }
    public string DuongDan9rp { get; }
    public ThieuMau9Report(string tenMau, string duongDan9rp)
        : base($"Mẫu {tenMau} chưa chuyển sang 9Report — thiếu {Path.GetFileName(duongDan9rp)} " +
               $"trong {Path.GetDirectoryName(duongDan9rp)}. " +
               "9PrinterServer chỉ in mẫu .9rp: mở 9PrinterServer → \"Chuyển .frx\" để chuyển.")
    {
        TenMau = tenMau;
        DuongDan9rp = duongDan9rp;
    }
}
