namespace NorneTra.ChuyenFrx;

/// <summary>Kết quả chuyển một .frx: nội dung .9rp và các cảnh báo.</summary>
public sealed class KetQuaChuyen(string json, IReadOnlyList<string> canhBao)
{
    /// <summary>Nội dung tệp .9rp (JSON).</summary>
    public string Json { get; } = json;

    /// <summary>Những phần không chuyển được.</summary>
    public IReadOnlyList<string> CanhBao { get; } = canhBao;
}
