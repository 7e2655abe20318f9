/*
 * Translates an FRX report expression into a parenthesised prefix form by recursive descent. Logic
 * splits on top-level || and && and then on one comparison. SoHoc handles a ternary, then + and -,
 * then * and /, then literals and names. Both resolve names through DuongDan, which gives a
 * special @ token, a totals entry, a recursively translated parameter expression, or the name
 * itself. A null from any subpart makes the whole result null, and the session p collects warnings
 * and the Table1.QR flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneTra.ChuyenFrx;

/// <summary>
/// Ngữ cảnh dịch một biểu thức FRX sang s-expression: neu, cong, tru, nhan, chia, eq, ne, gte, lte, gt, lt, va, hoac.
/// Phần không dịch được trả null.
/// </summary>
internal sealed class NguCanhFrx(PhienChuyen p, BangTen totals, BangTen @params, string? lap = null)
{
    /// <summary>
    /// Holds the parameter names being expanded right now, so a parameter whose expression refers
    /// back to itself, directly or through others, can be detected.
    /// </summary>
    private readonly HashSet<string> _dang = new(StringComparer.Ordinal);

    /// <summary>
    /// Tên nguồn dữ liệu của band đang lặp; tham chiếu "nguồn.cột" tới nguồn này được rút gọn thành tên cột.
    /// </summary>
    public readonly string? Lap = lap;

    public string DuongDan(string tham)
    {
        var ten = tham.Trim();
        if (ten.StartsWith("[", StringComparison.Ordinal) && ten.EndsWith("]", StringComparison.Ordinal) && ten.Length >= 2) ten = PhienChuyen.Cat1(ten).Trim();
        if (ten == "Row#") return "@stt";
        if (ten == "Date") return "@bayGio";
        if (ten == "Page#") return "@trang";
        if (ten == "TotalPages#") return "@tongTrang";
        if (ten.IndexOf('.') is int c and >= 0) return DuongDanCham(ten, c);
        // Maps lowercase names to their declared spelling so lookup ignores case. Params are added
        // after totals, so on a case-only clash the parameter's spelling wins.
        var canKhoa = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var k in totals.Khoa.Concat(@params.Khoa)) canKhoa[k.ToLowerInvariant()] = k;
        if (canKhoa.TryGetValue(ten.ToLowerInvariant(), out var goc)) ten = goc;
        if (totals.Co(ten))
        {
            var v = totals.GiaTri[ten];
            // A totals entry is either a finished string or a function that builds the string from
            // this context, for example from the current loop source.
            return v is Func<NguCanhFrx, string> lam ? lam(this) : (string)v!;
        }
        if (@params.Co(ten))
        {
            // A cycle such as A = B + 1 with B = A resolves the repeated name to "0" instead of
            // recursing without end.
            if (_dang.Contains(ten)) return "0";
            _dang.Add(ten);
            // A parameter that cannot be translated falls back to its bare name with a warning.
            // The finally block removes the guard, so a later sibling reference may expand the
            // same parameter again.
            try { var dich = SoHoc((string)@params.GiaTri[ten]!); if (dich is null) p.CanhBao.Add("tham số " + ten + " chưa dịch: " + PhienChuyen.Dau((string)@params.GiaTri[ten]!, 80)); return dich ?? ten; }
            finally { _dang.Remove(ten); }
        }
        return ten;
    }
    private string DuongDanCham(string a, int at)
    {
        var nguon = a[..at];
        var cot = a[(at + 1)..];
        var nguonThuong = nguon.ToLowerInvariant();
        // Both parts are compared case-insensitively. Besides returning @qr, this marks on the
        // session that the QR column is used.
        if (nguonThuong == "table1" && cot.ToLowerInvariant() == "qr")
        {
            p.QrTable1 = true;
            return "@qr";
        }
        // Inside a band looping over DataPhieu, "DataPhieu.Ten" becomes "Ten". A name from any
        // other source keeps its full dotted form.
        if (Lap is { Length: > 0 } && LaNguonLap(nguonThuong)) return cot;
        return a;
    }

    /// <summary>Nguồn dữ liệu có phải nguồn của band đang lặp? "dataphieu" và "dt_info" được coi là cùng một nguồn.</summary>
    private bool LaNguonLap(string nguonThuong) => nguonThuong == Lap!.ToLowerInvariant() || ((nguonThuong == "dataphieu" || nguonThuong == "dt_info") && (Lap.ToLowerInvariant() == "dataphieu" || Lap.ToLowerInvariant() == "dt_info"));

    public string? GiaTri(string expr)
    {
        var e = expr.Trim();
        if (PhienChuyen.Khop(e, "\\[[^\\[\\]]+\\]")) e = PhienChuyen.Cat1(e);
        if (PhienChuyen.Khop(e, "[A-Za-z_][\\w]*(\\.[\\w]+)?|Row#|Date|Page#|TotalPages#")) return DuongDan(e);
        // IIf calls are deliberately left untranslated.
        if (PhienChuyen.Khop(e, @"IIf\((.*)\)", RegexOptions.Singleline)) return null;
        return SoHoc(e);
    }

    public string? Logic(string e0)
    {
        var e = PhienChuyen.BoNgoacNgoai(e0);
        // || is tried before &&, so it binds more loosely. The split is at the first top-level
        // occurrence, so "a||b||c" gives (hoac a (hoac b c)).
        foreach (var (pt, ten) in new[] { ("||", "hoac"), ("&&", "va") })
        {
            int sauNgoac = 0; bool sauNhay = false;
            for (int i = 0; i < e.Length - 1; i++)
            {
                char k = e[i];
                if (k == '"') sauNhay = !sauNhay;
                if (sauNhay) continue;
                if (k is '(' or '[') { sauNgoac++; continue; } if (k is ')' or ']') { sauNgoac--; continue; }
                if (sauNgoac != 0 || string.CompareOrdinal(e, i, pt, 0, 2) != 0) continue;
                var veTrai = Logic(e[..i]);
                var vePhai = Logic(e[(i + 2)..]);
                return veTrai is null || vePhai is null ? null : $"({ten} {PhienChuyen.Bao(veTrai)} {PhienChuyen.Bao(vePhai)})";
            }
        }
        // The lazy first group selects the leftmost operator. At that position the alternatives
        // are tried in order, so ">=" wins over ">".
        var soSanh = PhienChuyen.KhopNhom(e, @"(.+?)\s*(==|!=|>=|<=|>|<)\s*(.+)");
        if (soSanh.Success)
        {
            var veTrai = SoHoc(soSanh.Groups[1].Value);
            var chuoiPhai = soSanh.Groups[3].Value.Trim();
            // Vế phải là chuỗi trong nháy kép thì giữ nguyên, không dịch như biểu thức số học.
            var vePhai = chuoiPhai.StartsWith("\"", StringComparison.Ordinal) ? chuoiPhai : SoHoc(soSanh.Groups[3].Value);
            var ten = soSanh.Groups[2].Value switch { "==" => "eq", "!=" => "ne", ">=" => "gte", "<=" => "lte", ">" => "gt", _ => "lt" };
            return veTrai is null || vePhai is null ? null : $"({ten} {PhienChuyen.Bao(veTrai)} {PhienChuyen.Bao(vePhai)})";
        }
        return SoHoc(e);
    }

    public string? SoHoc(string e0)
    {
        var e = PhienChuyen.BoNgoacNgoai(e0);
        // The ternary is checked before arithmetic so that "x>0?a+1:b" is not split at its "+".
        // The condition part goes through Logic.
        int dauHoi = PhienChuyen.TimNgoai(e, '?', 0);
        if (dauHoi > 0)
        {
            int dauHai = PhienChuyen.TimNgoai(e, ':', dauHoi + 1);
            if (dauHai > 0)
            {
                var dk = Logic(e[..dauHoi]); var neuDung = SoHoc(e[(dauHoi + 1)..dauHai]); var neuSai = SoHoc(e[(dauHai + 1)..]);
                return dk is null || neuDung is null || neuSai is null ? null : $"(neu {PhienChuyen.Bao(dk)} {PhienChuyen.Bao(neuDung)} {PhienChuyen.Bao(neuSai)})";
            }
        }
        // The + and - pass runs before * and /, so multiplication binds tighter. Scanning from the
        // right splits at the last operator, which gives left associativity: "a-b-c" becomes (tru
        // (a-b) c), that is (tru (tru a b) c).
        foreach (var phep in new[] { "+-", "*/" })
        {
            int sauNgoac = 0, viTri = -1; bool sauNhay = false;
            for (int i = e.Length - 1; i >= 0; i--)
            {
                char k = e[i];
                if (k == '"') sauNhay = !sauNhay;     // toán tử nằm trong chuỗi không tính
                if (sauNhay) continue;
                if (k is ')' or ']') { sauNgoac++; continue; } if (k is '(' or '[') { sauNgoac--; continue; }   // chỉ xét toán tử ngoài ngoặc
                if (sauNgoac == 0 && phep.IndexOf(k) >= 0 && i > 0) { viTri = i; break; }       // "i > 0": dấu ở đầu là dấu của số, không phải phép toán
            }
            if (viTri > 0)
            {
                var veTrai = SoHoc(e[..viTri]); var vePhai = SoHoc(e[(viTri + 1)..]);
                if (veTrai is null || vePhai is null) return null;
                var ten = e[viTri] switch { '+' => "cong", '-' => "tru", '*' => "nhan", _ => "chia" };
                return $"({ten} {PhienChuyen.Bao(veTrai)} {PhienChuyen.Bao(vePhai)})";
            }
        }
        if (PhienChuyen.Khop(e, @"-?\d+(\.\d+)?")) return e;
        if (PhienChuyen.Khop(e, "\\[[^\\[\\]]+\\]")) return DuongDan(e);
        // A bracket around a larger expression, such as "[a+b]", is unwrapped and translated
        // again.
        var trongNgoac = PhienChuyen.KhopNhom(e, @"\[(.*)\]", RegexOptions.Singleline); if (trongNgoac.Success) return SoHoc(trongNgoac.Groups[1].Value);
        if (PhienChuyen.Khop(e, "[A-Za-z_][\\w]*(\\.[\\w]+)?")) return DuongDan(e);
        // Returning null marks the text as untranslatable, and callers pass that null upward.
        return null;
    }
}
