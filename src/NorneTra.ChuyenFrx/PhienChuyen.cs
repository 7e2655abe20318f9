using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NorneTra.ChuyenFrx;

/// <summary>
/// Một lần chuyển một tệp .frx: đọc XML, duyệt các band của ReportPage đầu tiên theo thứ tự in,
/// dựng .9rp bằng <see cref="DoiTuongJson"/> và dịch biểu thức qua <see cref="NguCanhFrx"/>.
/// </summary>
internal sealed class PhienChuyen
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly XElement _goc;
    private readonly string _ten, _duLieuMau;
    private readonly BangTen _totals = new(), _params = new();
    private readonly Dictionary<string, string> _nguonBand = new(StringComparer.Ordinal);

    /// <summary>Các phần không chuyển được.</summary>
    public readonly List<string> CanhBao = new();

    /// <summary>Mẫu có dùng Table1.QR (mã QR của job).</summary>
    public bool QrTable1 { get; set; }

    public PhienChuyen(string xml, string ten, string duLieuMau)
    {
        _goc = XElement.Parse(xml);
        _ten = ten;
        _duLieuMau = duLieuMau;
    }

    public KetQuaChuyen Chay()
    {
        var trang = _goc.Descendants("ReportPage").FirstOrDefault()
            ?? throw new InvalidDataException("Tệp .frx không có ReportPage.");
        foreach (var db in trang.Descendants("DataBand"))
            _nguonBand[Thuoc(db, "Name")] = Thuoc(db, "DataSource");
        var tuDien = _goc.Element("Dictionary");
        foreach (var t in tuDien?.Elements("Total") ?? [])
        {
            var loaiTong = Thuoc(t, "TotalType", "Sum");
            var bt = Thuoc(t, "Expression");
            var nguon = _nguonBand.GetValueOrDefault(Thuoc(t, "Evaluator"), "");
            _totals.Dat(Thuoc(t, "Name"), new Func<NguCanhFrx, string>(nc => DichTong(loaiTong, nguon, bt)));
        }
        foreach (var pr in tuDien?.Elements("Parameter") ?? [])
            if (Thuoc(pr, "Expression").Length > 0) _params.Dat(Thuoc(pr, "Name"), Thuoc(pr, "Expression"));

        var bang = new List<object?>();
        var thuTu = new[] { "ReportTitleBand", "PageHeaderBand", "DataBand", "ReportSummaryBand", "PageFooterBand" };
        foreach (var b in trang.Elements().Where(e => e.Name.LocalName.EndsWith("Band", StringComparison.Ordinal))
                     .OrderBy(e => Array.IndexOf(thuTu, e.Name.LocalName) is var i and >= 0 ? i : 99))
        {
            switch (b.Name.LocalName)
            {
                case "ReportTitleBand": ThemBand(bang, trang, b, "dauBaoCao", null); break;
                case "PageHeaderBand": ThemBand(bang, trang, b, "dauTrang", null); break;
                case "ReportSummaryBand": ThemBand(bang, trang, b, "cuoiBaoCao", null); break;
                case "PageFooterBand": ThemBand(bang, trang, b, "cuoiTrang", null); break;
                case "DataBand":
                    foreach (var h in b.Elements("DataHeaderBand")) ThemBand(bang, trang, h, "dauDuLieu", null);
                    ThemBand(bang, trang, b, "duLieu", Thuoc(b, "DataSource"));
                    foreach (var f in b.Elements("DataFooterBand")) ThemBand(bang, trang, f, "cuoiDuLieu", null);
                    foreach (var k in b.Elements().Where(e => e.Name.LocalName.EndsWith("Band", StringComparison.Ordinal)
                                 && e.Name.LocalName is not ("DataHeaderBand" or "DataFooterBand" or "ChildBand")))
                        CanhBao.Add($"band {k.Name.LocalName} {Thuoc(k, "Name")} không hỗ trợ — bỏ qua");
                    break;
                case "ChildBand": break;   // in ngay sau band trỏ tới nó
                default: CanhBao.Add($"band {b.Name.LocalName} {Thuoc(b, "Name")} không hỗ trợ — bỏ qua"); break;
            }
        }

        var giay = new DoiTuongJson
        {
            ["rong"] = Mm(trang, "PaperWidth", 210), ["cao"] = Mm(trang, "PaperHeight", 297),
            ["trai"] = Mm(trang, "LeftMargin", 10), ["phai"] = Mm(trang, "RightMargin", 10),
            ["tren"] = Mm(trang, "TopMargin", 10), ["duoi"] = Mm(trang, "BottomMargin", 10),
        };
        var goc = new DoiTuongJson { ["ten"] = _ten, ["duLieuMau"] = _duLieuMau, ["giay"] = giay };
        if (QrTable1) goc["dungQr"] = true;
        goc["bang"] = bang;
        return new KetQuaChuyen(JsonPy.Ghi(goc), CanhBao);
    }

    private string DichTong(string loaiTong, string nguon, string bt)
    {
        if (loaiTong == "Count") return $"(dem {nguon})";
        var ten = loaiTong switch { "Avg" => "tb", "Min" => "nho", "Max" => "lon", _ => "tong" };
        var d = new NguCanhFrx(this, _totals, _params, nguon).GiaTri(bt);
        if (d is null) { CanhBao.Add("tổng chưa dịch: " + Dau(bt, 80)); d = "0"; }
        return $"({ten} {nguon} {Bao(d)})";
    }

    private void ThemBand(List<object?> bang, XElement trang, XElement b, string loai, string? lap)
    {
        var nc = new NguCanhFrx(this, _totals, _params, lap);
        var bj = new DoiTuongJson { ["loai"] = loai, ["ten"] = Thuoc(b, "Name"), ["cao"] = Px(b, "Height") };
        if (Thuoc(b, "CanGrow") == "true") bj["coGian"] = true;
        if (lap is { Length: > 0 }) bj["lap"] = lap;
        if (lap != null && Thuoc(b, "Filter") is { Length: > 0 } loc)
        {
            var d = nc.Logic(loc);
            if (d is null) CanhBao.Add($"lọc của {Thuoc(b, "Name")} chưa dịch: {Dau(loc, 80)}");
            else bj["loc"] = d;
        }
        DatHien(bj, b, nc);
        var ds = new List<object?>();
        foreach (var o in b.Elements().Where(e => !e.Name.LocalName.EndsWith("Band", StringComparison.Ordinal)))
            if (DoiTuong(o, nc) is { } oj) ds.Add(oj);
        bj["doiTuong"] = ds;
        bang.Add(bj);

        var tenCon = Thuoc(b, "Child");
        foreach (var c in b.Elements("ChildBand").Concat(trang.Descendants("ChildBand")
                     .Where(c => tenCon.Length > 0 && Thuoc(c, "Name") == tenCon && c.Parent != b)))
            ThemBand(bang, trang, c, loai, lap);
    }

    private void DatHien(DoiTuongJson j, XElement e, NguCanhFrx nc)
    {
        if (Thuoc(e, "Visible") == "false") { j["hien"] = "0"; return; }
        if (Thuoc(e, "VisibleExpression") is not { Length: > 0 } bt) return;
        var d = nc.Logic(bt);
        if (d is null) CanhBao.Add($"điều kiện hiện của {Thuoc(e, "Name")} chưa dịch: {Dau(bt, 80)}");
        else j["hien"] = d;
    }

    private DoiTuongJson? DoiTuong(XElement o, NguCanhFrx nc)
    {
        var ten = o.Name.LocalName;
        string loai;
        if (ten == "TextObject") loai = "chu";
        else if (ten == "LineObject") loai = "duong";
        else if (ten == "ShapeObject") loai = "khung";
        else if (ten == "BarcodeObject"
                 || ten == "PictureObject" && string.Equals(Thuoc(o, "DataColumn"), "Table1.QR", StringComparison.OrdinalIgnoreCase)) loai = "ma";
        else if (ten == "PictureObject" && Thuoc(o, "Image").Length > 0) loai = "anh";
        else { CanhBao.Add($"đối tượng {ten} {Thuoc(o, "Name")} không hỗ trợ — bỏ qua"); return null; }

        var j = new DoiTuongJson
        {
            ["loai"] = loai, ["ten"] = Thuoc(o, "Name"),
            ["x"] = Px(o, "Left"), ["y"] = Px(o, "Top"), ["rong"] = Px(o, "Width"), ["cao"] = Px(o, "Height"),
        };
        DatHien(j, o, nc);
        switch (loai)
        {
            case "chu":
                j["noiDung"] = DichChu(Thuoc(o, "Text"), nc);
                var font = Thuoc(o, "Font", "Arial, 10pt").Split(',').Select(s => s.Trim()).ToArray();
                var co = font.FirstOrDefault(s => s.EndsWith("pt", StringComparison.Ordinal)) is { } pt
                    ? double.Parse(pt[..^2], Inv) : 10.0;
                j["phongChu"] = new DoiTuongJson
                {
                    ["ten"] = font[0], ["co"] = co,
                    ["dam"] = font.Any(s => s.Contains("Bold")), ["nghieng"] = font.Any(s => s.Contains("Italic")),
                };
                j["canNgang"] = Thuoc(o, "HorzAlign") switch { "Center" => "giua", "Right" => "phai", "Justify" => "deu", _ => "trai" };
                j["canDoc"] = Thuoc(o, "VertAlign") switch { "Center" => "giua", "Bottom" => "duoi", _ => "tren" };
                j["xuongDong"] = Thuoc(o, "WordWrap") != "false";
                j["coGian"] = Thuoc(o, "CanGrow") == "true";
                var dd = Thuoc(o, "Format");
                if (dd is "Number" or "Currency")
                    j["dinhDang"] = new DoiTuongJson
                    {
                        ["loai"] = "so", ["soLe"] = int.Parse(Thuoc(o, "Format.DecimalDigits", "2"), Inv),
                        ["nhom"] = Thuoc(o, "Format.GroupSeparator", ","), ["thapPhan"] = Thuoc(o, "Format.DecimalSeparator", "."),
                    };
                else if (dd is "Date" or "Time" or "Custom")
                    j["dinhDang"] = new DoiTuongJson { ["loai"] = "ngay", ["mau"] = Thuoc(o, "Format.Format", "dd/MM/yyyy") };
                break;
            case "duong":
            case "khung":
                j["day"] = Mm(o, "Border.Width", 1, 25.4 / 96);
                break;
            case "ma":
                var kieu = ten == "PictureObject" ? "qr" : Thuoc(o, "Barcode") switch { "QR Code" => "qr", "EAN13" => "ean13", _ => "code128" };
                if (ten == "BarcodeObject" && kieu == "code128" && Thuoc(o, "Barcode") != "Code128")
                    CanhBao.Add($"mã vạch {Thuoc(o, "Barcode")} của {Thuoc(o, "Name")} in thành Code128");
                j["kieu"] = kieu;
                j["noiDung"] = DichChu(Thuoc(o, "DataColumn") is { Length: > 0 } cot ? "[" + cot + "]" : Thuoc(o, "Text"), nc);
                if (kieu != "qr") j["hienChu"] = Thuoc(o, "ShowText") != "false";
                break;
            case "anh":
                var png = Png(Convert.FromBase64String(Thuoc(o, "Image")));
                if (png is null) { CanhBao.Add($"ảnh {Thuoc(o, "Name")} không giải mã được — bỏ qua"); return null; }
                j["png"] = Convert.ToBase64String(png);
                break;
        }
        return j;
    }

    /// <summary>Dịch từng phần [biểu thức] (ngoặc có thể lồng nhau) của chữ FRX; phần không dịch được bị bỏ.</summary>
    private string DichChu(string chu, NguCanhFrx nc)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < chu.Length; i++)
        {
            if (chu[i] != '[') { sb.Append(chu[i]); continue; }
            int sau = 0, j = i;
            for (; j < chu.Length; j++)
            {
                if (chu[j] == '[') sau++;
                else if (chu[j] == ']' && --sau == 0) break;
            }
            if (j >= chu.Length) { sb.Append(chu, i, chu.Length - i); break; }
            var bt = chu[(i + 1)..j];
            var d = nc.GiaTri(bt);
            if (d is null) CanhBao.Add("biểu thức chưa dịch: " + Dau(bt, 80));
            else sb.Append('[').Append(d).Append(']');
            i = j;
        }
        return sb.ToString();
    }

    /// <summary>Ảnh PNG giữ nguyên; định dạng khác giải mã qua <see cref="BoChuyenFrx.GiaiMaAnhKhac"/> rồi mã hoá lại PNG.</summary>
    private static byte[]? Png(byte[] b)
    {
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return b;
        var a = BoChuyenFrx.GiaiMaAnhKhac?.Invoke(b);
        if (a is null) return null;
        using var ms = new MemoryStream();
        ms.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, a.Rong);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), a.Cao);
        ihdr[8] = 8; ihdr[9] = 6;   // 8 bit, RGBA
        GhiKhoi(ms, "IHDR", ihdr);
        using (var nen = new MemoryStream())
        {
            using (var z = new ZLibStream(nen, CompressionLevel.Optimal, true))
                for (int y = 0; y < a.Cao; y++)
                {
                    z.WriteByte(0);   // không lọc
                    z.Write(a.Rgba, y * a.Rong * 4, a.Rong * 4);
                }
            GhiKhoi(ms, "IDAT", nen.ToArray());
        }
        GhiKhoi(ms, "IEND", []);
        return ms.ToArray();
    }

    private static void GhiKhoi(Stream s, string loai, byte[] dl)
    {
        var k = new byte[dl.Length + 12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(k, dl.Length);
        System.Text.Encoding.ASCII.GetBytes(loai, 0, 4, k, 4);
        dl.CopyTo(k, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < k.Length - 4; i++)
        {
            crc ^= k[i];
            for (int n = 0; n < 8; n++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(k.AsSpan(k.Length - 4), ~crc);
        s.Write(k);
    }

    private static string Thuoc(XElement e, string ten, string macDinh = "") => e.Attribute(ten)?.Value ?? macDinh;

    /// <summary>Thuộc tính số (mm, hoặc đổi theo hệ số) làm tròn 2 chữ số.</summary>
    private static double Mm(XElement e, string ten, double macDinh, double heSo = 1)
        => JsonPy.LamTron((e.Attribute(ten) is { } a ? double.Parse(a.Value, Inv) : macDinh) * heSo, 2);

    /// <summary>Điểm ảnh 96 dpi → mm.</summary>
    private static double Px(XElement e, string ten) => Mm(e, ten, 0, 25.4 / 96);

    // ======== Trợ giúp cho NguCanhFrx ========

    /// <summary>Bỏ một ký tự ở mỗi đầu chuỗi.</summary>
    public static string Cat1(string s) => s.Length >= 2 ? s[1..^1] : "";

    /// <summary>Tối đa n ký tự đầu (không tách đôi cặp surrogate).</summary>
    public static string Dau(string s, int n) => new StringInfoDem(s).Dau(n);

    /// <summary>Biểu thức chính quy khớp TOÀN BỘ chuỗi?</summary>
    public static bool Khop(string s, string mau, RegexOptions tuyChon = RegexOptions.None) => KhopNhom(s, mau, tuyChon).Success;

    /// <summary>Khớp toàn bộ chuỗi, trả về các nhóm.</summary>
    public static Match KhopNhom(string s, string mau, RegexOptions tuyChon = RegexOptions.None)
        => Regex.Match(s, @"\A(?:" + mau + @")\z", tuyChon | RegexOptions.CultureInvariant);

    /// <summary>Bỏ khoảng trắng và các cặp ngoặc tròn bao trọn cả biểu thức.</summary>
    public static string BoNgoacNgoai(string s)
    {
        var e = s.Trim();
        while (e.Length >= 2 && e[0] == '(' && TimNgoai(e, ')', 1) == e.Length - 1 && e[^1] == ')') e = e[1..^1].Trim();
        return e;
    }

    /// <summary>Vị trí ký tự <paramref name="c"/> đầu tiên từ <paramref name="tu"/> nằm ngoài ngoặc vuông, ngoặc tròn và nháy kép; -1 nếu không có.</summary>
    public static int TimNgoai(string s, char c, int tu)
    {
        int sau = 0; bool nhay = false;
        for (int i = tu; i < s.Length; i++)
        {
            char k = s[i];
            if (!nhay && sau == 0 && k == c) return i;
            if (k == '"') nhay = !nhay;
            else if (nhay) continue;
            else if (k is '(' or '[') sau++;
            else if (k is ')' or ']') sau--;
        }
        return -1;
    }

    /// <summary>Giữ nguyên danh sách, chuỗi trong nháy kép hoặc chuỗi không có khoảng trắng; còn lại bọc thành chuỗi.</summary>
    public static string Bao(string s)
        => s.StartsWith('(') || s.Length >= 2 && s[0] == '"' && s[^1] == '"' || !s.Any(char.IsWhiteSpace) ? s : "\"" + s + "\"";
}
