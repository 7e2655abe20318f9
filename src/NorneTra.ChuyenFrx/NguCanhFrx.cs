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
    private readonly HashSet<string> _dang = new(StringComparer.Ordinal);

    /// <summary>
    /// Tên nguồn dữ liệu của band đang lặp; tham chiếu "nguồn.cột" tới nguồn này được rút gọn thành tên cột.
    /// </summary>
    public readonly string? Lap = lap;

    public string DuongDan(string tham)
    {
        var giu = tham.Trim();
        if (giu.StartsWith("[", StringComparison.Ordinal) && giu.EndsWith("]", StringComparison.Ordinal) && giu.Length >= 2) giu = PhienChuyen.Cat1(giu).Trim();
        if (giu == "Row#") return "@stt";
        if (giu == "Date") return "@bayGio";
        if (giu == "Page#") return "@trang";
        if (giu == "TotalPages#") return "@tongTrang";
        if (giu.IndexOf('.') is int c and >= 0) return DuongDanCham(giu, c);
        var canKhoa = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var k in totals.Khoa.Concat(@params.Khoa)) canKhoa[k.ToLowerInvariant()] = k;
        if (canKhoa.TryGetValue(giu.ToLowerInvariant(), out var goc)) giu = goc;
        if (totals.Co(giu))
        {
            var v = totals.GiaTri[giu];
            return v is Func<NguCanhFrx, string> lam ? lam(this) : (string)v!;
        }
        if (@params.Co(giu))
        {
            if (_dang.Contains(giu)) return "0";
            _dang.Add(giu);
            try { var dVu = SoHoc((string)@params.GiaTri[giu]!); if (dVu is null) p.CanhBao.Add("tham số " + giu + " chưa dịch: " + PhienChuyen.Dau((string)@params.GiaTri[giu]!, 80)); return dVu ?? giu; }
            finally { _dang.Remove(giu); }
        }
        return giu;
    }
    private string DuongDanCham(string a, int at)
    {
        var bind = a[..at];
        var tt = a[(at + 1)..];
        var bp = bind.ToLowerInvariant();
        if (bp == "table1" && tt.ToLowerInvariant() == "qr")
        {
            p.QrTable1 = true;
            return "@qr";
        }
        if (Lap is { Length: > 0 } && Table1Tu(bp)) return tt;
        return a;
    }

    /// <summary>Nguồn dữ liệu có phải nguồn của band đang lặp? "dataphieu" và "dt_info" được coi là cùng một nguồn.</summary>
    private bool Table1Tu(string bp) => bp == Lap!.ToLowerInvariant() || ((bp == "dataphieu" || bp == "dt_info") && (Lap.ToLowerInvariant() == "dataphieu" || Lap.ToLowerInvariant() == "dt_info"));

    public string? GiaTri(string expr)
    {
        var e = expr.Trim();
        if (PhienChuyen.Khop(e, "\\[[^\\[\\]]+\\]")) e = PhienChuyen.Cat1(e);
        if (PhienChuyen.Khop(e, "[A-Za-z_][\\w]*(\\.[\\w]+)?|Row#|Date|Page#|TotalPages#")) return DuongDan(e);
        if (PhienChuyen.Khop(e, @"IIf\((.*)\)", RegexOptions.Singleline)) return null;
        return SoHoc(e);
    }

    public string? Logic(string e0)
    {
        var e = PhienChuyen.BoNgoacNgoai(e0);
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
                var traI = Logic(e[..i]);
                var traT = Logic(e[(i + 2)..]);
                return traI is null || traT is null ? null : $"({ten} {PhienChuyen.Bao(traI)} {PhienChuyen.Bao(traT)})";
            }
        }
        var mSS = PhienChuyen.KhopNhom(e, @"(.+?)\s*(==|!=|>=|<=|>|<)\s*(.+)");
        if (mSS.Success)
        {
            var traI = SoHoc(mSS.Groups[1].Value);
            var rVu = mSS.Groups[3].Value.Trim();
            // Vế phải là chuỗi trong nháy kép thì giữ nguyên, không dịch như biểu thức số học.
            var traT = rVu.StartsWith("\"", StringComparison.Ordinal) ? rVu : SoHoc(mSS.Groups[3].Value);
            var ten = mSS.Groups[2].Value switch { "==" => "eq", "!=" => "ne", ">=" => "gte", "<=" => "lte", ">" => "gt", _ => "lt" };
            return traI is null || traT is null ? null : $"({ten} {PhienChuyen.Bao(traI)} {PhienChuyen.Bao(traT)})";
        }
        return SoHoc(e);
    }

    public string? SoHoc(string e0)
    {
        var e = PhienChuyen.BoNgoacNgoai(e0);
        int dauHoi = PhienChuyen.TimNgoai(e, '?', 0);
        if (dauHoi > 0)
        {
            int dauHai = PhienChuyen.TimNgoai(e, ':', dauHoi + 1);
            if (dauHai > 0)
            {
                var dk = Logic(e[..dauHoi]); var dVu = SoHoc(e[(dauHoi + 1)..dauHai]); var kh = SoHoc(e[(dauHai + 1)..]);
                return dk is null || dVu is null || kh is null ? null : $"(neu {PhienChuyen.Bao(dk)} {PhienChuyen.Bao(dVu)} {PhienChuyen.Bao(kh)})";
            }
        }
        foreach (var tPhep in new[] { "+-", "*/" })
        {
            int sauNgoac = 0, xa = -1; bool sauNhay = false;
            for (int i = e.Length - 1; i >= 0; i--)
            {
                char k = e[i];
                if (k == '"') sauNhay = !sauNhay;     // toán tử nằm trong chuỗi không tính
                if (sauNhay) continue;
                if (k is ')' or ']') { sauNgoac++; continue; } if (k is '(' or '[') { sauNgoac--; continue; }   // chỉ xét toán tử ngoài ngoặc
                if (sauNgoac == 0 && tPhep.IndexOf(k) >= 0 && i > 0) { xa = i; break; }       // "i > 0": dấu ở đầu là dấu của số, không phải phép toán
            }
            if (xa > 0)
            {
                var traI = SoHoc(e[..xa]); var traT = SoHoc(e[(xa + 1)..]);
                if (traI is null || traT is null) return null;
                var ten = e[xa] switch { '+' => "cong", '-' => "tru", '*' => "nhan", _ => "chia" };
                return $"({ten} {PhienChuyen.Bao(traI)} {PhienChuyen.Bao(traT)})";
            }
        }
        if (PhienChuyen.Khop(e, @"-?\d+(\.\d+)?")) return e;
        if (PhienChuyen.Khop(e, "\\[[^\\[\\]]+\\]")) return DuongDan(e);
        var nM = PhienChuyen.KhopNhom(e, @"\[(.*)\]", RegexOptions.Singleline); if (nM.Success) return SoHoc(nM.Groups[1].Value);
        if (PhienChuyen.Khop(e, "[A-Za-z_][\\w]*(\\.[\\w]+)?")) return DuongDan(e);
        return null;
    }
}
