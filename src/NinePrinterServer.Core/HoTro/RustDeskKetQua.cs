namespace NinePrinterServer.Core.HoTro
{
    /// <summary>
    /// Kết quả xác minh RustDesk: ID đọc từ PC, cấu hình và mật khẩu có hợp lệ hay không.
    /// </summary>
    public sealed record RustDeskKetQua(string? Id, bool CauHinhOk, bool MatKhauOk);
}
