namespace NorneTra.ChuyenFrx;

/// <summary>Lấy phần đầu chuỗi theo số ký tự, không tách đôi cặp surrogate.</summary>
internal readonly struct StringInfoDem
{
    private readonly string _s;

    public StringInfoDem(string s)
    {
        _s = s;
    }

    public string Dau(int n)
    {
        int vt = 0;
        for (int dem = 0; vt < _s.Length && dem < n; dem++)
            vt += char.IsHighSurrogate(_s[vt]) && vt + 1 < _s.Length && char.IsLowSurrogate(_s[vt + 1]) ? 2 : 1;
        return _s.Substring(0, vt);
    }
}
