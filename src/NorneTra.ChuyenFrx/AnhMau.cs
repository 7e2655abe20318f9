namespace NorneTra.Anh;

/// <summary>Ảnh đã giải mã: điểm ảnh RGBA 8-bit mỗi kênh, từ trên xuống.</summary>
public sealed class AnhMau
{
    public int Rong { get; set; }
    public int Cao { get; set; }
    public byte[] Rgba { get; set; } = Array.Empty<byte>();
}
