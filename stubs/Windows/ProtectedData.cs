// Bản thay thế DPAPI (System.Security.Cryptography.ProtectedData) ngoài Windows — gói thật ném
// PlatformNotSupportedException ở đây. AES-GCM với khoá suy từ /etc/machine-id (thêm tên user
// cho CurrentUser) và entropy: chỉ giải được trên đúng máy (và user) đã mã hoá.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ra = new byte[NonceSize + TagSize + userData.Length];
        using var g = new AesGcm(Khoa(optionalEntropy, scope), TagSize);
        g.Encrypt(nonce, userData, ra.AsSpan(NonceSize + TagSize), ra.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(ra, 0);
        return ra;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Dữ liệu DPAPI quá ngắn.");
        var ra = new byte[encryptedData.Length - NonceSize - TagSize];
        using var g = new AesGcm(Khoa(optionalEntropy, scope), TagSize);
        g.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), ra);
        return ra;
    }

    // Khoá = SHA-256(mã máy | phạm vi | user | entropy).
    private static byte[] Khoa(byte[]? entropy, DataProtectionScope scope)
    {
        var maMay = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        var user = scope == DataProtectionScope.CurrentUser ? Environment.UserName : "";
        var dau = Encoding.UTF8.GetBytes($"{maMay}|{scope}|{user}|");
        return SHA256.HashData([.. dau, .. entropy ?? []]);
    }
}
