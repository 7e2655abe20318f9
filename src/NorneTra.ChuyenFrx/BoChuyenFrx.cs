using NorneTra.Anh;

namespace NorneTra.ChuyenFrx;

/// <summary>Chuyển mẫu FastReport (.frx) sang 9Report (.9rp).</summary>
public static class BoChuyenFrx
{
    /// <summary>Bộ giải mã ảnh không phải PNG (JPG, BMP…); null hoặc trả null → ảnh bị bỏ kèm cảnh báo.</summary>
    public static Func<byte[], AnhMau?>? GiaiMaAnhKhac { get; set; }

    /// <summary>Đọc tệp .frx và chuyển; <paramref name="ten"/> và <paramref name="duLieuMau"/> ghi vào .9rp.</summary>
    public static KetQuaChuyen ChuyenTep(string duongDanFrx, string ten, string duLieuMau)
        => new PhienChuyen(File.ReadAllText(duongDanFrx), ten, duLieuMau).Chay();
}
