using Dapper;
using Microsoft.Data.SqlClient;
using NinePrinterServer.Core.Models;

namespace NinePrinterServer.Core.Data;

/// <summary>Kết quả thử kết nối.</summary>
/// <param name="ThanhCong">Mở kết nối + truy vấn được = true.</param>
/// <param name="ThongDiep">Câu cho nhân viên đọc; rõ nguyên nhân.</param>
/// <param name="Server">data-source lấy từ chuỗi nối.</param>
/// <param name="Database">Initial Catalog lấy từ chuỗi nối.</param>
/// <param name="Store">Dòng cửa hàng đọc được; null khi lỗi trước bước đó.</param>
/// <param name="ObjectThieu">Object V5.0 chưa có (null = chưa kiểm tra).</param>
/// <param name="JobDangCho">Số job `queued`; -1 nếu chưa truy vấn được.</param>
public sealed record KetQuaThuKetNoi(
    bool ThanhCong,
    string ThongDiep,
    string? Server = null,
    string? Database = null,
    StoreInfo? Store = null,
    IReadOnlyList<string>? ObjectThieu = null,
    int JobDangCho = -1);

/// <summary>
/// "Nút thử": xác minh chuỗi kết nối + đọc thông tin cửa hàng + kiểm tra
/// object V5 hàng đợi tồn tại. Tách khỏi <see cref="DiagnosticsRepository"/>
/// (vốn dùng Dapper) vì ở đây cần SqlException.Message nguyên văn để người
/// dùng đọc được nguyên nhân cụ thể (sai mật khẩu, sai Server, …).
/// </summary>
public static class ConnectionTester
{
    // Bảng hàng đợi và ba SP V5 — thiếu vẫn kết nối được nhưng chức năng của
    // từng cái không dùng được.
    private static readonly string[] ObjectBatBuoc =
    {
        "ninepos_web_PrintJob",
        "ninepos_web_PrintJob_Dequeue",
        "ninepos_web_PrintJob_Ack",
        "ninepos_web_PrintJob_Requeue",
    };

    /// <param name="timeoutSeconds">
    /// Thời gian chờ TỪNG truy vấn.
    /// </param>
    public static async Task<KetQuaThuKetNoi> ThuAsync(
        string connectionString, string? storeId,
        int timeoutSeconds = 8, CancellationToken ct = default)
    {
        SqlConnectionStringBuilder b;
        try { b = new SqlConnectionStringBuilder(connectionString); }
        catch (ArgumentException ex)
        {
            return new KetQuaThuKetNoi(false,
                $"Chuỗi kết nối không hợp lệ: {ex.Message}");
        }

        string? server = string.IsNullOrWhiteSpace(b.DataSource) ? null : b.DataSource;
        string? database = string.IsNullOrWhiteSpace(b.InitialCatalog) ? null : b.InitialCatalog;

        try
        {
            await using var cn = new SqlConnection(connectionString);
            await cn.OpenAsync(ct);

            var store = await LayStoreAsync(cn, storeId ?? "", timeoutSeconds, ct);
            var thieu = await LayObjectThieuAsync(cn, timeoutSeconds, ct);
            int cho = thieu.Contains(ObjectBatBuoc[0]) ? -1 : await LaySoJobDangChoAsync(cn, timeoutSeconds, ct);

            string thongDiep;
            if (thieu.Count == 0)
            {
                thongDiep = "Kết nối được. Tìm đủ object V5 ở phía phần mềm 9POS.";
            }
            else if (thieu.Count == ObjectBatBuoc.Length)
            {
                thongDiep =
                    $"Kết nối được nhưng phần mềm 9POS của trạm này chưa có object "
                    + $"'{ObjectBatBuoc[0]}'. Trạm cần được cập nhật phía phần mềm 9POS "
                    + $"(Module SQL + login-1/2/3) trước khi PrintServer dùng được.";
            }
            else
            {
                thongDiep =
                    $"Kết nối được nhưng còn thiếu {thieu.Count}/{ObjectBatBuoc.Length} "
                    + $"object V5 sau: {string.Join(", ", thieu)}.";
            }

            return new KetQuaThuKetNoi(true, thongDiep,
                Server: server, Database: database,
                Store: store, ObjectThieu: thieu, JobDangCho: cho);
        }
        catch (SqlException sqlEx)
        {
            return new KetQuaThuKetNoi(false,
                $"Không kết nối / truy vấn được SQL Server. {GonLoi(sqlEx)}",
                server, database);
        }
        catch (OperationCanceledException)
        {
            return new KetQuaThuKetNoi(false,
                "Quá thời gian chờ (mạng yếu hoặc SQL Server trả lời chậm). "
                + "Thử lại sau hoặc tăng Connect Timeout trong chuỗi kết nối.",
                server, database);
        }
        catch (Exception ex)
        {
            return new KetQuaThuKetNoi(false, $"Lỗi bất ngờ: {ex.Message}",
                server, database);
        }
    }

    private static async Task<StoreInfo?> LayStoreAsync(
        SqlConnection cn, string storeId, int timeout, CancellationToken ct)
    {
        const string sql = """
            SELECT TOP (1)
                 MaChuoi  = ISNULL(MaChuoi, ''),
                 StoreID  = ISNULL(StoreID, ''),
                 TenStore = ISNULL(TenStore, '')
              FROM hipos_sys_Store
              WHERE (@StoreID = '' OR RTRIM(StoreID) = @StoreID)
              ORDER BY CASE WHEN RTRIM(StoreID) = @StoreID THEN 0 ELSE 1 END
            """;
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = timeout };
        cmd.Parameters.Add("@StoreID", System.Data.SqlDbType.NVarChar, 50).Value =
            (storeId ?? "").Trim();
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        if (!await rd.ReadAsync(ct)) return null;
        return new StoreInfo
        {
            MaChuoi = rd.GetString(0).Trim(),
            StoreID = rd.GetString(1).Trim(),
            TenStore = rd.GetString(2).Trim(),
        };
    }

    private static async Task<List<string>> LayObjectThieuAsync(
        SqlConnection cn, int timeout, CancellationToken ct)
    {
        // Truy vấn một lần — KHÔNG mỗi object một lần. LIKE 'ninepos_web_PrintJob%'
        // lấy cả bảng tên `ninepos_web_PrintJob` và 3 SP `_*`.
        var coMat = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        const string sql = """
            SELECT name FROM sys.objects
              WHERE type IN ('U','P') AND name LIKE 'ninepos_web_PrintJob%'
            """;
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = timeout };
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) coMat.Add(rd.GetString(0));
        return ObjectBatBuoc.Where(o => !coMat.Contains(o)).ToList();
    }

    private static async Task<int> LaySoJobDangChoAsync(
        SqlConnection cn, int timeout, CancellationToken ct)
    {
        // Đếm tổng số job đang chờ, không lọc theo trạm.
        const string sql = "SELECT COUNT(*) FROM dbo.ninepos_web_PrintJob WHERE State = 'queued'";
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = timeout };
        var v = await cmd.ExecuteScalarAsync(ct);
        return v is null || v is DBNull ? -1 : Convert.ToInt32(v);
    }

    private static string NoiDungHoacTrong(string? s) => string.IsNullOrWhiteSpace(s) ? "(trống)" : s!;
    private static string GonLoi(Exception ex)
    {
        // Gộp các dòng thành một, bỏ phần từ "This failure occurred" trở đi và
        // cắt chuỗi để vừa khung dialog.
        var sach = ex.Message.Replace("\r", " ").Replace("\n", " ");
        var nhac = sach.IndexOf("This failure occurred", StringComparison.OrdinalIgnoreCase);
        if (nhac > 0) sach = sach[..nhac].Trim();
        return sach.Length <= 220 ? sach : sach[..220] + "…";
    }
}
