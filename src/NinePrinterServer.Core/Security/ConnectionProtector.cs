using System.Security.Cryptography;
using System.Text;

namespace NinePrinterServer.Core.Security;

/// <summary>
/// Bảo vệ chuỗi kết nối CSDL trên đĩa.
///
/// ── Hai cơ chế ─────────────────────────────────────────────────────────
///   • ConnProtected: DPAPI. Chuỗi do chính app lưu, chỉ giải được trên máy này
///     (tùy chọn: chỉ với user Windows đang đăng nhập).
///   • Chuỗi mã hóa của web: AES-GCM với key 32 byte (Crypto:ConnectionStringKey của web).
///     Key lấy theo thứ tự: ô "Key nhập một lần" trên màn hình Cấu hình, biến môi trường
///     NINEPOS_PS_KEY, file do NINEPOS_PS_KEYFILE trỏ tới, file import-key.txt cạnh exe.
/// </summary>
public static class ConnectionProtector
{
    // DPAPI entropy cố định của app.
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("NinePos.PrintServer/conn/v1");

    // ── Cơ chế 1: DPAPI — chuỗi app tự lưu ──────────────────────────────

    /// <summary>Mã hóa chuỗi bằng DPAPI, trả về base64.</summary>
    public static string Protect(string plain, bool currentUserOnly = false)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        byte[] maHoa = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), DpapiEntropy, Scope(currentUserOnly));
        return Convert.ToBase64String(maHoa);
    }

    /// <summary>Giải mã ConnProtected do chính app này ghi (DPAPI). Khác [ImportDecrypt] (mã ngoài).</summary>
    public static string Unprotect(string protectedB64, bool currentUserOnly = false)
    {
        if (string.IsNullOrWhiteSpace(protectedB64)) return "";
        byte[] frame;
        try { frame = Convert.FromBase64String(protectedB64.Trim()); }
        catch { throw new CryptographicException("ConnProtected không phải base64 hợp lệ."); }
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(frame, DpapiEntropy, Scope(currentUserOnly))); }
        catch (CryptographicException)
        {
            throw new CryptographicException(
                "Không giải mã được ConnProtected trên máy này. Chuỗi DPAPI gắn với máy" +
                (currentUserOnly ? " và với user Windows đang đăng nhập" : "") +
                " — copy agent.json từ máy khác sẽ không dùng được. " +
                "Vào Cấu hình dán lại chuỗi kết nối.");
        }
    }

    private static DataProtectionScope Scope(bool currentUserOnly) =>
        currentUserOnly ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;

    // ── Cơ chế 2: AES-GCM + key nhập từ ngoài ───────────────────────────

    // Bố cục chuỗi mã hóa: Nonce 12 | Tag 16 | ct (AES-GCM).
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>Biến môi trường chứa key (base64).</summary>
    public const string EnvKey = "NINEPOS_PS_KEY";
    /// <summary>Biến môi trường trỏ tới file chứa key.</summary>
    public const string EnvKeyFile = "NINEPOS_PS_KEYFILE";
    /// <summary>Tên file key cạnh exe.</summary>
    public const string KeyFileName = "import-key.txt";

    /// <summary>
    /// Có key hợp lệ để nhập không? Chỉ kiểm tra key (chưa giải mã).
    /// </summary>
    public static bool CoKeyNhap()
    {
        return TryResolveKey(null, out _, out _);
    }

    /// <summary>
    /// Giải mã chuỗi kết nối do web mã hóa (AES-GCM) bằng key nhập vào hoặc key tìm được trên máy.
    /// </summary>
    public static string ImportDecrypt(string cipherText, string? keyBase64 = null)
    {
        if (string.IsNullOrWhiteSpace(cipherText)) return "";

        if (!TryResolveKey(keyBase64, out var key, out var loi)) throw new InvalidOperationException(loi);

        byte[] all;
        try { all = Convert.FromBase64String(cipherText.Trim()); }
        catch { throw new CryptographicException("Chuỗi mã hóa không phải base64 hợp lệ."); }
        if (all.Length < NonceSize + TagSize)
            throw new CryptographicException("Chuỗi mã hóa không hợp lệ (quá ngắn).");

        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];
        var data = new byte[all.Length - NonceSize - TagSize];
        Buffer.BlockCopy(all, 0, nonce, 0, NonceSize);
        Buffer.BlockCopy(all, NonceSize, tag, 0, TagSize);
        Buffer.BlockCopy(all, NonceSize + TagSize, data, 0, data.Length);
        var pt = new byte[data.Length];
        try {
            using var g = new AesGcm(key, TagSize);
            g.Decrypt(nonce, data, tag, pt);
        }
        catch (CryptographicException)
        {
            throw new CryptographicException("Giải mã thất bại — key không khớp với key đã mã hóa chuỗi (Crypto:ConnectionStringKey của web).");
        }
        finally
        {
            // Xoá key khỏi RAM sau khi dùng.
            CryptographicOperations.ZeroMemory(key);
        }
        try { return Encoding.UTF8.GetString(pt); }
        finally { CryptographicOperations.ZeroMemory(pt); }
    }

    /// <summary>
    /// Key base64 = ô trên màn hình + biến môi trường + file do biến môi trường trỏ tới + import-key.txt cạnh exe.
    /// </summary>
    private static bool TryResolveKey(string? keyBase64, out byte[] key, out string loi)
    {
        key = Array.Empty<byte>();
        loi = "";

        string? tho = keyBase64;
        string thoTuDau = "ô nhập trên màn hình Cấu hình";

        if (string.IsNullOrWhiteSpace(tho))
        {
            tho = Environment.GetEnvironmentVariable(EnvKey);
            thoTuDau = "biến môi trường " + EnvKey;
        }

        if (string.IsNullOrWhiteSpace(tho))
        {
            string? duong = Environment.GetEnvironmentVariable(EnvKeyFile);
            if (!string.IsNullOrWhiteSpace(duong) && File.Exists(duong))
            {
                tho = File.ReadAllText(duong);
                thoTuDau = "file " + duong;
            }
        }

        if (string.IsNullOrWhiteSpace(tho))
        {
            // File key cạnh exe.
            string p = Path.Combine(AppContext.BaseDirectory, KeyFileName);
            if (File.Exists(p))
            {
                tho = File.ReadAllText(p);
                thoTuDau = "file " + p;
            }
        }

        if (string.IsNullOrWhiteSpace(tho))
        {
            loi =
                "Chưa có key để nhập chuỗi mã hóa của web. Chọn 1 trong 3 cách:\r\n" +
                "  1) Dán key vào ô \"Key nhập một lần\" trên màn hình Cấu hình (khuyên dùng — không lưu lại)\r\n" +
                "  2) setx NINEPOS_PS_KEY \"<key base64>\"  rồi mở lại app\r\n" +
                "  3) Đặt file import-key.txt cạnh exe, XOÁ ngay sau khi nhập xong\r\n" +
                "Hoặc bỏ qua hẳn: dán trực tiếp chuỗi kết nối dạng thường vào ô \"Chuỗi kết nối\".";
            return false;
        }

        try { key = Convert.FromBase64String(tho.Trim()); }
        catch { loi = "Key lấy từ " + thoTuDau + " không phải base64 hợp lệ."; return false; }

        if (key.Length != 32)
        {
            int doDai = key.Length;
            CryptographicOperations.ZeroMemory(key);
            key = Array.Empty<byte>();
            loi = $"Key lấy từ {thoTuDau} dài {doDai} byte, phải là 32 byte " +
                  "(trùng Crypto:ConnectionStringKey của web).";
            return false;
        }
        return true;
    }

    /// <summary>Giữ để tương thích — gọi [ImportDecrypt].</summary>
    [Obsolete("Dùng ImportDecrypt (nhập lần đầu) hoặc Unprotect (đọc ConnProtected).")]
    public static string Decrypt(string cipherText) => ImportDecrypt(cipherText);
}
