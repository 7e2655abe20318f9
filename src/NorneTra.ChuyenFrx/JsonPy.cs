using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace NorneTra.ChuyenFrx;

/// <summary>
/// Đối tượng JSON giữ thứ tự chèn khoá, để các lần lặp ra đúng thứ tự đã ghi vào.
/// Khoá so sánh phân biệt hoa thường.
/// </summary>
public sealed class DoiTuongJson
{
    private readonly List<KeyValuePair<string, object?>> _ds = new();

    public object? this[string khoa]
    {
        get { var i = Tim(khoa); return i >= 0 ? _ds[i].Value : null; }
        set
        {
            var i = Tim(khoa);
            if (i >= 0) _ds[i] = new KeyValuePair<string, object?>(khoa, value);
            else _ds.Add(new KeyValuePair<string, object?>(khoa, value));
        }
    }

    public bool Co(string khoa) => Tim(khoa) >= 0;

    /// <summary>Đọc rồi xoá khoá, giữ nguyên vị trí các khoá còn lại.</summary>
    public object? Lay(string khoa)
    {
        var i = Tim(khoa);
        if (i < 0) return null;
        var v = _ds[i].Value;
        _ds.RemoveAt(i);
        return v;
    }

    public int Count => _ds.Count;
    public IEnumerable<KeyValuePair<string, object?>> CacCap => _ds;

    private int Tim(string khoa)
    {
        for (int i = 0; i < _ds.Count; i++)
            if (_ds[i].Key == khoa) return i;
        return -1;
    }
}

/// <summary>
/// Ghi JSON thụt lề 2 dấu cách, giữ nguyên ký tự Unicode, số thực định dạng kiểu Python.
/// </summary>
public static class JsonPy
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Chỉ các kiểu <see cref="DoiTuongJson"/>, <see cref="IList"/>, chuỗi, số, bool, null mới ghi được.</summary>
    public static string Ghi(object? v)
    {
        var sb = new StringBuilder();
        GhiGiaTri(sb, v, 0);
        return sb.ToString();
    }

    private static void GhiGiaTri(StringBuilder sb, object? v, int cap)
    {
        switch (v)
        {
            case null:
                sb.Append("null");
                break;
            case string s:
                GhiChuoi(sb, s);
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case int n:
                sb.Append(n.ToString(Inv));
                break;
            case long n:
                sb.Append(n.ToString(Inv));
                break;
            case double d:
                sb.Append(SoThuc(d));
                break;
            case DoiTuongJson dt:
                {
                    if (dt.Count == 0) { sb.Append("{}"); break; }
                    sb.Append('{');
                    bool dau = true;
                    foreach (var cap2 in dt.CacCap)
                    {
                        if (!dau) sb.Append(',');
                        dau = false;
                        sb.Append('\n').Append(' ', (cap + 1) * 2);
                        GhiChuoi(sb, cap2.Key);
                        sb.Append(": ");
                        GhiGiaTri(sb, cap2.Value, cap + 1);
                    }
                    sb.Append('\n').Append(' ', cap * 2).Append('}');
                    break;
                }
            case IList ds:
                {
                    if (ds.Count == 0) { sb.Append("[]"); break; }
                    sb.Append('[');
                    for (int i = 0; i < ds.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append('\n').Append(' ', (cap + 1) * 2);
                        GhiGiaTri(sb, ds[i], cap + 1);
                    }
                    sb.Append('\n').Append(' ', cap * 2).Append(']');
                    break;
                }
            default:
                throw new InvalidOperationException("Kiểu không ghi JSON được: " + v.GetType());
        }
    }

    private static void GhiChuoi(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    // Ký tự điều khiển còn lại ghi dạng \uXXXX; mọi ký tự khác, kể cả tiếng Việt, giữ nguyên.
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Số thực dạng round-trip ngắn nhất: số nguyên thêm ".0", trị tuyệt đối dưới 1e-4 hoặc từ 1e16
    /// trở lên viết dạng mũ như <c>1e+25</c>, <c>1e-05</c> (mũ ít nhất 2 chữ số).
    /// </summary>
    public static string SoThuc(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsPositiveInfinity(d)) return "Infinity";
        if (double.IsNegativeInfinity(d)) return "-Infinity";
        var tv = Math.Abs(d);
        bool khoaHoc = tv != 0 && (tv < 1E-4 || tv >= 1E16);
        string s;
        if (khoaHoc)
        {
            // Tách phần định trị và số mũ, bỏ số 0 đứng đầu của mũ rồi đệm cho đủ 2 chữ số.
            var e = d.ToString("R", Inv).Replace("E", "e");
            int k = e.IndexOf('e');
            if (k < 0)
            {
                // Dưới 1e17 "R" vẫn viết đủ chữ số, không có mũ: dựng dạng mũ từ chính dãy chữ số đó.
                var so = e.TrimStart('-');
                e = e[..^so.Length] + so[0] + ("." + so[1..].TrimEnd('0')).TrimEnd('.') + "e+" + (so.Length - 1);
                k = e.IndexOf('e');
            }
            var pt = e[..k];
            var m = e[(k + 1)..];
            char dau = m[0] == '-' ? '-' : '+';
            m = m.TrimStart('+', '-').TrimStart('0');
            if (m.Length < 2) m = m.PadLeft(2, '0');
            s = pt + "e" + dau + m;
        }
        else
        {
            s = d.ToString("R", Inv);
            // "R" có thể ra dạng mũ (như 1E+15) cả trong khoảng này, nên đổi sang viết thập phân đầy đủ.
            if (s.IndexOf('E') >= 0) s = decimal.Parse(s, NumberStyles.Float, Inv).ToString(Inv);
            if (s.IndexOf('.') < 0) s += ".0";
        }
        return s;
    }

    /// <summary>
    /// Làm tròn tới <paramref name="n"/> chữ số thập phân theo nửa-về-chẵn, tính trên đúng giá trị nhị phân
    /// IEEE 754 của x (không phải trên chuỗi thập phân), rồi đọc lại kết quả từ chuỗi thập phân.
    /// <para>Giá trị đã là số nguyên (không có phần lẻ nhị phân) được trả nguyên như cũ.</para>
    /// </summary>
    /// <remarks>
    /// Mọi số thực hữu hạn bằng một số nguyên nhân 2^mũ, nên phép nhân với 10^n rồi chia cho lũy thừa 2
    /// được tính chính xác bằng <see cref="BigInteger"/>.
    /// </remarks>
    public static double LamTron(double x, int n)
    {
        if (double.IsNaN(x) || double.IsInfinity(x) || x == 0) return x;
        long bits = BitConverter.DoubleToInt64Bits(x);
        bool dau = bits < 0;
        int mu = (int)((bits >> 52) & 0x7FF);
        long frac = bits & 0xFFFFFFFFFFFFFL;
        BigInteger chu;
        int ex;
        if (mu == 0) { chu = frac; ex = -1074; }
        else { chu = frac | (1L << 52); ex = mu - (1023 + 52); }

        if (ex >= 0) return x;   // đã nguyên
        var chia = BigInteger.One << (-ex);
        var q = BigInteger.DivRem(chu * BigInteger.Pow(10, n), chia, out var phanDu);
        int cmp = (phanDu * 2).CompareTo(chia);
        if (cmp > 0 || (cmp == 0 && !q.IsEven)) q += 1;   // hoà → chẵn, không phải hướng 0
        var s = q.ToString(Inv);
        if (n > 0)
        {
            if (s.Length <= n) s = new string('0', n - s.Length + 1) + s;
            s = s[..^n] + "." + s[^n..];
        }
        double kq = double.Parse(s, NumberStyles.Float, Inv);
        return dau ? -kq : kq;
    }

    /// <summary>
    /// Làm tròn nửa-về-chẵn thành số nguyên rồi ép sang <see cref="int"/>.
    /// </summary>
    public static int LamTronNguyen(double x) => (int)Math.Round(x, MidpointRounding.ToEven);
}
