using System.Globalization;
using System.Text;
using System.Text.Json;
using NinePrinterServer.Core.Models;
using SkiaSharp;
using ZXing;

namespace NinePrinterServer.Core.Printing;

/// <summary>
/// In một job bằng mẫu 9Report (.9rp): dựng ảnh phiếu từ NoiDung của job (SkiaSharp, 8 chấm/mm),
/// chuyển thành raster ESC/POS (GS v 0) rồi gửi qua <see cref="EscPosRaw.GuiAsync"/> tới máy in của job.
/// </summary>
public sealed class NorneTraPrinter
{
    private const float ChamMoiMm = 8f;          // 203 dpi
    private const int RongToiDa = 576;           // khổ 80 mm
    private static readonly byte[] LenhCat = { 0x1D, 0x56, 0x42, 0x00 };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>In job theo mẫu; gửi lỗi thì ném <see cref="IOException"/> mang thông báo của EscPosRaw.</summary>
    public async Task InAsync(string duongDan9rp, PrintJob job, CancellationToken ct)
    {
        using var mau = JsonDocument.Parse(File.ReadAllText(duongDan9rp));
        using var duLieu = JsonDocument.Parse(string.IsNullOrWhiteSpace(job.NoiDung) ? "{}" : job.NoiDung);
        using var anh = new PhienVe(mau.RootElement, duLieu.RootElement, job.QrField).Ve();
        var kieu = EscPosRaw.LaDiaChiIp(job.MayIn) ? EscPosRaw.Kieu.Ip : EscPosRaw.Kieu.MayInWindows;
        var kq = await EscPosRaw.GuiAsync(kieu, job.MayIn, Raster(anh), job.SoBan, 300, 3000, 15000, ct,
            string.IsNullOrWhiteSpace(job.MauPhieuIn) ? "NinePos" : job.MauPhieuIn, LenhCat);
        if (!kq.Ok) throw new IOException("Không gửi được tới máy in " + job.MayIn + ": " + kq.Message);
    }

    /// <summary>ESC @ rồi ảnh 1-bit (tối = độ sáng &lt; 128) theo từng dải GS v 0.</summary>
    private static byte[] Raster(SKBitmap anh)
    {
        int rongByte = (anh.Width + 7) / 8;
        var ra = new List<byte> { 0x1B, 0x40 };
        for (int y0 = 0; y0 < anh.Height; y0 += 128)
        {
            int cao = Math.Min(128, anh.Height - y0);
            ra.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)rongByte, (byte)(rongByte >> 8), (byte)cao, (byte)(cao >> 8) });
            for (int y = y0; y < y0 + cao; y++)
                for (int bx = 0; bx < rongByte; bx++)
                {
                    byte b = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        int x = bx * 8 + k;
                        if (x >= anh.Width) continue;
                        var c = anh.GetPixel(x, y);
                        if (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue < 128) b |= (byte)(0x80 >> k);
                    }
                    ra.Add(b);
                }
        }
        return ra.ToArray();
    }

    /// <summary>Một lần dựng ảnh phiếu: xếp band từ trên xuống, lặp band dữ liệu theo từng dòng.</summary>
    private sealed class PhienVe(JsonElement mau, JsonElement duLieu, string? qr)
    {
        private float _k = ChamMoiMm;   // chấm / mm sau khi thu nhỏ

        public SKBitmap Ve()
        {
            var giay = mau.GetProperty("giay");
            double rongMm = giay.GetProperty("rong").GetDouble() - So(giay, "trai") - So(giay, "phai");
            int rong = (int)Math.Round(rongMm * ChamMoiMm);
            if (rong > RongToiDa) { _k = ChamMoiMm * RongToiDa / rong; rong = RongToiDa; }

            // Xếp chỗ: mỗi lần in một band = (band, ngữ cảnh dòng dữ liệu, cao).
            var lan = new List<(JsonElement band, NguCanh nc, float cao)>();
            foreach (var band in Mang(mau, "bang"))
            {
                var cacLan = band.TryGetProperty("lap", out var lap) && Chuoi(band, "loai") == "duLieu"
                    ? Dong(lap.GetString()!, Chuoi(band, "loc")).Select((dong, i) => new NguCanh(this, dong, i + 1))
                    : [new NguCanh(this, null, 0)];
                foreach (var nc in cacLan)
                    if (nc.Dung(Chuoi(band, "hien"))) lan.Add((band, nc, CaoBand(band, nc)));
            }

            var anh = new SKBitmap(rong, Math.Max(1, (int)Math.Ceiling(lan.Sum(l => l.cao))));
            using var cv = new SKCanvas(anh);
            cv.Clear(SKColors.White);
            float y = 0;
            foreach (var (band, nc, cao) in lan)
            {
                foreach (var o in Mang(band, "doiTuong"))
                    if (nc.Dung(Chuoi(o, "hien"))) VeDoiTuong(cv, o, nc, y);
                y += cao;
            }
            return anh;
        }

        private float CaoBand(JsonElement band, NguCanh nc)
        {
            float cao = (float)So(band, "cao") * _k;
            foreach (var o in Mang(band, "doiTuong"))
                if (Chuoi(o, "loai") == "chu" && o.TryGetProperty("coGian", out var g) && g.GetBoolean() && nc.Dung(Chuoi(o, "hien")))
                {
                    var (font, dongs) = ChiaDong(o, nc);
                    using (font) cao = Math.Max(cao, (float)So(o, "y") * _k + dongs.Count * font.Spacing);
                }
            return cao;
        }

        private void VeDoiTuong(SKCanvas cv, JsonElement o, NguCanh nc, float yBand)
        {
            float x = (float)So(o, "x") * _k, y = yBand + (float)So(o, "y") * _k;
            float w = (float)So(o, "rong") * _k, h = (float)So(o, "cao") * _k;
            using var but = new SKPaint { Color = SKColors.Black, IsAntialias = false, Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, (float)So(o, "day") * _k) };
            switch (Chuoi(o, "loai"))
            {
                case "duong": cv.DrawLine(x, y, x + w, y + h, but); break;
                case "khung": cv.DrawRect(x, y, w, h, but); break;
                case "chu": VeChu(cv, o, nc, x, y, w, h); break;
                case "anh":
                    using (var bm = SKBitmap.Decode(Convert.FromBase64String(Chuoi(o, "png")!)))
                    {
                        if (bm is null) break;
                        float tl = Math.Min(w / bm.Width, h / bm.Height);
                        cv.DrawBitmap(bm, SKRect.Create(x + (w - bm.Width * tl) / 2, y + (h - bm.Height * tl) / 2, bm.Width * tl, bm.Height * tl));
                    }
                    break;
                case "ma": VeMa(cv, o, nc, x, y, w, h); break;
            }
        }

        private void VeChu(SKCanvas cv, JsonElement o, NguCanh nc, float x, float y, float w, float h)
        {
            var (font, dongs) = ChiaDong(o, nc);
            using (font)
            using (var son = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                bool gian = o.TryGetProperty("coGian", out var g) && g.GetBoolean();
                float caoChu = dongs.Count * font.Spacing;
                if (gian) h = Math.Max(h, caoChu);
                float dy = Chuoi(o, "canDoc") switch { "giua" => (h - caoChu) / 2, "duoi" => h - caoChu, _ => 0 };
                var canh = Chuoi(o, "canNgang") switch { "giua" => SKTextAlign.Center, "phai" => SKTextAlign.Right, _ => SKTextAlign.Left };
                float xc = canh switch { SKTextAlign.Center => x + w / 2, SKTextAlign.Right => x + w, _ => x };
                cv.Save();
                cv.ClipRect(SKRect.Create(x, y - font.Size / 2, w, h + font.Size / 2));   // dấu chồng (Ế, Ỗ) cao hơn ascent
                for (int i = 0; i < dongs.Count; i++)
                    cv.DrawText(dongs[i], xc, y + dy + i * font.Spacing - font.Metrics.Ascent, canh, font, son);
                cv.Restore();
            }
        }

        /// <summary>Phông của đối tượng chữ và các dòng sau khi xuống dòng theo bề rộng.</summary>
        private (SKFont, List<string>) ChiaDong(JsonElement o, NguCanh nc)
        {
            var pc = o.GetProperty("phongChu");
            var tf = SKTypeface.FromFamilyName(Chuoi(pc, "ten") ?? "Arial",
                pc.GetProperty("dam").GetBoolean() ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                pc.GetProperty("nghieng").GetBoolean() ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var font = new SKFont(tf, (float)(So(pc, "co") * 203 / 72) * _k / ChamMoiMm);
            o.TryGetProperty("dinhDang", out var dd);
            var chu = nc.Chu(Chuoi(o, "noiDung") ?? "", dd).Normalize(NormalizationForm.FormC);
            float w = (float)So(o, "rong") * _k;
            bool xuong = !o.TryGetProperty("xuongDong", out var xd) || xd.GetBoolean();
            var dongs = new List<string>();
            foreach (var doan in chu.Replace("\r", "").Split('\n'))
            {
                if (!xuong) { dongs.Add(doan); continue; }
                var dong = "";
                foreach (var tu in doan.Split(' '))
                {
                    var thu = dong.Length == 0 ? tu : dong + " " + tu;
                    if (font.MeasureText(thu) <= w || dong.Length == 0 && tu.Length <= 1) { dong = thu; continue; }
                    if (dong.Length > 0) dongs.Add(dong);
                    dong = tu;
                    // Từ dài hơn cả ô: cắt theo ký tự.
                    while (dong.Length > 1 && font.MeasureText(dong) > w)
                    {
                        int n = dong.Length - 1;
                        while (n > 1 && font.MeasureText(dong[..n]) > w) n--;
                        dongs.Add(dong[..n]);
                        dong = dong[n..];
                    }
                }
                dongs.Add(dong);
            }
            return (font, dongs);
        }

        private void VeMa(SKCanvas cv, JsonElement o, NguCanh nc, float x, float y, float w, float h)
        {
            var noiDung = nc.Chu(Chuoi(o, "noiDung") ?? "", default);
            if (noiDung.Length == 0) return;
            var kieu = Chuoi(o, "kieu");
            var dang = kieu switch { "qr" => BarcodeFormat.QR_CODE, "ean13" => BarcodeFormat.EAN_13, _ => BarcodeFormat.CODE_128 };
            bool hienChu = kieu != "qr" && (!o.TryGetProperty("hienChu", out var hc) || hc.GetBoolean());
            using var font = new SKFont(SKTypeface.FromFamilyName("Arial"), 8 * 203 / 72f * _k / ChamMoiMm);
            float caoMa = hienChu ? h - font.Spacing : h;
            var mt = new MultiFormatWriter().encode(noiDung, dang, 0, 0,
                new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0, [EncodeHintType.CHARACTER_SET] = "UTF-8" });
            float oNgang = Math.Min(w / mt.Width, kieu == "qr" ? caoMa / mt.Height : float.MaxValue);
            float oDoc = kieu == "qr" ? oNgang : caoMa / mt.Height;
            float x0 = x + (w - mt.Width * oNgang) / 2;
            using var son = new SKPaint { Color = SKColors.Black, IsAntialias = false };
            for (int j = 0; j < mt.Height; j++)
                for (int i = 0; i < mt.Width; i++)
                    if (mt[i, j]) cv.DrawRect(x0 + i * oNgang, y + j * oDoc, oNgang, oDoc, son);
            if (hienChu) cv.DrawText(noiDung, x + w / 2, y + caoMa - font.Metrics.Ascent, SKTextAlign.Center, font, son);
        }

        // ======== Dữ liệu ========

        /// <summary>Các dòng của nguồn (mảng, hoặc một đối tượng = một dòng) qua điều kiện lọc.</summary>
        public IEnumerable<JsonElement> Dong(string nguon, string? loc)
        {
            if (!duLieu.TryGetProperty(nguon, out var v)) yield break;
            var ds = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement> { v };
            int stt = 0;
            foreach (var d in ds)
                if (new NguCanh(this, d, ++stt).Dung(loc)) yield return d;
        }

        /// <summary>Bộ lọc của band dữ liệu đầu tiên lặp nguồn này (tổng chỉ tính các dòng được in).</summary>
        public string? LocCua(string nguon)
            => Mang(mau, "bang").Where(b => Chuoi(b, "lap") == nguon).Select(b => Chuoi(b, "loc")).FirstOrDefault();

        /// <summary>Tra đường dẫn: "nguon.cot", cột của dòng đang in, khoá cấp cao nhất, rồi cột của nguồn đầu tiên có nó.</summary>
        public object Tra(string duongDan, JsonElement? dong)
        {
            int c = duongDan.IndexOf('.');
            if (c > 0)
                return duLieu.TryGetProperty(duongDan[..c], out var n) && DongDau(n) is { } d && d.TryGetProperty(duongDan[(c + 1)..], out var v1)
                    ? GiaTri(v1) : "";
            if (dong is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty(duongDan, out var v2)) return GiaTri(v2);
            if (duLieu.TryGetProperty(duongDan, out var v3)) return GiaTri(v3);
            foreach (var p in duLieu.EnumerateObject())
                if (DongDau(p.Value) is { } d && d.TryGetProperty(duongDan, out var v4)) return GiaTri(v4);
            return "";
        }

        public string? Qr => qr;

        private static JsonElement? DongDau(JsonElement n) => n.ValueKind switch
        {
            JsonValueKind.Object => n,
            JsonValueKind.Array when n.GetArrayLength() > 0 && n[0].ValueKind == JsonValueKind.Object => n[0],
            _ => null,
        };

        private static object GiaTri(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDecimal(),
            JsonValueKind.String => v.GetString()!,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => v.GetRawText(),
        };
    }

    /// <summary>Tính biểu thức s-expression của .9rp trong ngữ cảnh một dòng dữ liệu.</summary>
    private sealed class NguCanh(PhienVe pv, JsonElement? dong, int stt)
    {
        /// <summary>Điều kiện (null/rỗng = luôn đúng).</summary>
        public bool Dung(string? bt) => string.IsNullOrWhiteSpace(bt) || Dung(Tinh(bt));

        /// <summary>Thay từng phần [biểu thức] của chữ bằng giá trị đã định dạng.</summary>
        public string Chu(string mauChu, JsonElement dinhDang)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < mauChu.Length; i++)
            {
                if (mauChu[i] != '[') { sb.Append(mauChu[i]); continue; }
                int sau = 0, j = i; bool nhay = false;
                for (; j < mauChu.Length; j++)
                {
                    if (mauChu[j] == '"') nhay = !nhay;
                    else if (nhay) continue;
                    else if (mauChu[j] == '[') sau++;
                    else if (mauChu[j] == ']' && --sau == 0) break;
                }
                if (j >= mauChu.Length) { sb.Append(mauChu, i, mauChu.Length - i); break; }
                sb.Append(DinhDang(Tinh(mauChu[(i + 1)..j]), dinhDang));
                i = j;
            }
            return sb.ToString();
        }

        public object Tinh(string bt)
        {
            int vt = 0;
            return TinhNut(DocNut(bt, ref vt));
        }

        // Nút: chuỗi nguyên tử, ChuoiNhay (chuỗi trong nháy) hoặc danh sách.
        private sealed record ChuoiNhay(string S);

        private static object DocNut(string s, ref int vt)
        {
            while (vt < s.Length && char.IsWhiteSpace(s[vt])) vt++;
            if (vt >= s.Length) return new ChuoiNhay("");
            if (s[vt] == '(')
            {
                vt++;
                var ds = new List<object>();
                while (true)
                {
                    while (vt < s.Length && char.IsWhiteSpace(s[vt])) vt++;
                    if (vt >= s.Length || s[vt] == ')') { vt++; return ds; }
                    ds.Add(DocNut(s, ref vt));
                }
            }
            if (s[vt] == '"')
            {
                int c = s.IndexOf('"', vt + 1);
                if (c < 0) c = s.Length;
                var ra = new ChuoiNhay(s[(vt + 1)..c]);
                vt = c + 1;
                return ra;
            }
            int d = vt;
            while (vt < s.Length && !char.IsWhiteSpace(s[vt]) && s[vt] != ')') vt++;
            return s[d..vt];
        }

        private object TinhNut(object n)
        {
            switch (n)
            {
                case ChuoiNhay c: return c.S;
                case string a:
                    if (decimal.TryParse(a, NumberStyles.Float, Inv, out var so)) return so;
                    return a switch
                    {
                        "@stt" => (decimal)stt,
                        "@bayGio" => DateTime.Now,
                        "@trang" or "@tongTrang" => 1m,
                        "@qr" => pv.Qr ?? "",
                        _ => pv.Tra(a, dong),
                    };
            }
            var ds = (List<object>)n;
            if (ds.Count == 0) return "";
            var ten = ds[0] as string;
            if (ten is "tong" or "dem" or "tb" or "nho" or "lon")
            {
                var nguon = ds.Count > 1 ? ds[1] as string ?? "" : "";
                var dongs = pv.Dong(nguon, pv.LocCua(nguon)).ToList();
                if (ten == "dem") return (decimal)dongs.Count;
                var gt = dongs.Select((d, i) => So(new NguCanh(pv, d, i + 1).TinhNut(ds.Count > 2 ? ds[2] : "0"))).ToList();
                return ten switch
                {
                    "tong" => gt.Sum(),
                    "tb" => gt.Count == 0 ? 0m : gt.Average(),
                    "nho" => gt.Count == 0 ? 0m : gt.Min(),
                    _ => gt.Count == 0 ? 0m : gt.Max(),
                };
            }
            object Th(int i) => i < ds.Count ? TinhNut(ds[i]) : "";
            if (ten == "neu") return Dung(Th(1)) ? Th(2) : Th(3);
            if (ten == "va") return Dung(Th(1)) && Dung(Th(2));
            if (ten == "hoac") return Dung(Th(1)) || Dung(Th(2));
            object a1 = Th(1), a2 = Th(2);
            decimal? s1 = SoHoacNull(a1), s2 = SoHoacNull(a2);
            int ss = s1 is { } x1 && s2 is { } x2 ? x1.CompareTo(x2) : string.CompareOrdinal(ChuoiCua(a1), ChuoiCua(a2));
            return ten switch
            {
                "cong" => s1 is { } p && s2 is { } q ? p + q : ChuoiCua(a1) + ChuoiCua(a2),
                "tru" => So(a1) - So(a2),
                "nhan" => So(a1) * So(a2),
                "chia" => So(a2) == 0 ? 0m : So(a1) / So(a2),
                "eq" => ss == 0,
                "ne" => ss != 0,
                "gte" => ss >= 0,
                "lte" => ss <= 0,
                "gt" => ss > 0,
                "lt" => ss < 0,
                _ => "",
            };
        }

        private static decimal? SoHoacNull(object v) => v switch
        {
            decimal d => d,
            bool b => b ? 1 : 0,
            string s when decimal.TryParse(s, NumberStyles.Float, Inv, out var d) => d,
            _ => null,
        };

        private static decimal So(object v) => SoHoacNull(v) ?? 0m;

        private static bool Dung(object v) => SoHoacNull(v) is { } d ? d != 0
            : v is string s ? s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase) : v is DateTime;

        private static string ChuoiCua(object v) => v switch
        {
            decimal d => (d / 1.0000000000000000000000000000m).ToString(Inv),
            DateTime t => t.ToString("dd/MM/yyyy HH:mm", Inv),
            bool b => b ? "true" : "false",
            _ => v.ToString() ?? "",
        };

        private static string DinhDang(object v, JsonElement dd)
        {
            if (dd.ValueKind != JsonValueKind.Object) return ChuoiCua(v);
            if (dd.GetProperty("loai").GetString() == "so")
            {
                if (SoHoacNull(v) is not { } d) return ChuoiCua(v);
                var nfi = new NumberFormatInfo
                {
                    NumberGroupSeparator = dd.GetProperty("nhom").GetString()!,
                    NumberDecimalSeparator = dd.GetProperty("thapPhan").GetString()!,
                };
                return d.ToString("N" + dd.GetProperty("soLe").GetInt32(), nfi);
            }
            var t = v as DateTime?;
            if (t is null && v is string s && DateTime.TryParse(s, Inv, DateTimeStyles.RoundtripKind, out var tt)) t = tt;
            return t is { } ngay ? ngay.ToString(dd.GetProperty("mau").GetString(), Inv) : ChuoiCua(v);
        }
    }

    private static IEnumerable<JsonElement> Mang(JsonElement e, string ten)
        => e.TryGetProperty(ten, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

    private static string? Chuoi(JsonElement e, string ten)
        => e.TryGetProperty(ten, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double So(JsonElement e, string ten)
        => e.TryGetProperty(ten, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
