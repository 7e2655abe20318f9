using System.Security.Cryptography;
using System.Text;

namespace NinePrinterServer.Core.Security;

/// <summary>
/// Cổng truy cập màn cấu hình — chỉ lưu HASH pass trong agent.json (không ghi plain xuống đĩa).
/// Khi chưa đặt hash, chấp nhận pass mặc định đặt trong biến môi trường NINEPOS_PS_PASS.
/// </summary>
public static class PassGate
{
    // Pass mặc định khi chưa đặt hash: biến môi trường NINEPOS_PS_PASS (cách nhau bởi ';'), không ghi sẵn
    // trong chương trình; không đặt biến thì không có pass mặc định.
    private static string[] Defaults =>
        (Environment.GetEnvironmentVariable("NINEPOS_PS_PASS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);

    public static string Hash(string pass) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(pass ?? "")));

    /// <summary>
    /// Kiểm pass theo configHash. `configHash` rỗng = chưa từng đặt pass → so với pass mặc định.
    /// </summary>
    public static bool Verify(string input, string configHash)
    {
        if (string.IsNullOrEmpty(configHash))
            return Defaults.Contains(input);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(Hash(input)),
                Convert.FromBase64String(configHash));
        }
        catch (FormatException) { return false; }
    }

    /// <summary>true = máy này chưa đặt pass (configHash rỗng), đang dùng pass mặc định.</summary>
    public static bool DangDungMacDinh(string configHash) => string.IsNullOrEmpty(configHash);
}
