using System.Collections.Generic;

namespace NorneTra.ChuyenFrx;

/// <summary>
/// Bảng tên tham số/tổng: giữ thứ tự chèn các khoá, và tra giá trị theo tên khi dịch biểu thức.
/// </summary>
internal sealed class BangTen
{
    public readonly List<string> Khoa = new();
    public readonly Dictionary<string, object?> GiaTri = new(StringComparer.Ordinal);
    public void Dat(string k, object? v)
    {
        // Only a new key joins Khoa, so re-setting a name changes its value but keeps its first
        // position.
        if (!GiaTri.ContainsKey(k)) Khoa.Add(k);
        GiaTri[k] = v;
    }
    public bool Co(string k) => GiaTri.ContainsKey(k);
}
