/*
 * Runs read-only diagnostic queries against SQL Server through Dapper, opening a new connection
 * from the stored connection string on each call. It can load the store row for an optional store
 * ID, and it can list the printer names set up for a store across the area and kitchen-printer
 * tables. The methods share no state and can be called in any order.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using NinePrinterServer.Core.Models;

namespace NinePrinterServer.Core.Data;

public sealed class DiagnosticsRepository
{
    private readonly string _cs;
    public DiagnosticsRepository(string connectionString) => _cs = connectionString;

    /// <summary>
    /// A null or empty storeId matches every row, so the first row the server returns is used.
    /// </summary>
    public async Task<StoreInfo> GetStoreInfoAsync(string? storeId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        var info = await conn.QueryFirstOrDefaultAsync<StoreInfo>(new CommandDefinition(
            """
            SELECT TOP (1)
                 MaChuoi  = ISNULL(MaChuoi, ''),
                 StoreID  = ISNULL(StoreID, ''),
                 TenStore = ISNULL(TenStore, '')
              FROM hipos_sys_Store
              WHERE (@StoreID = '' OR StoreID = @StoreID)
              ORDER BY CASE WHEN StoreID = @StoreID THEN 0 ELSE 1 END
            """,
            new { StoreID = (storeId ?? "") },
            cancellationToken: ct));
        // When no row is found, an empty StoreInfo is returned instead of null.
        return info ?? new StoreInfo();
    }

    public async Task<IReadOnlyList<PrinterCheck>> GetConfiguredPrintersAsync(
        string? storeId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        // UNION removes exact duplicates only, and each branch has its own Nguon. So if printer P1
        // is set as both TamTinh and ThanhToan, it comes back as two rows.
        var rows = await conn.QueryAsync<PrinterCheck>(new CommandDefinition(
            """
            SELECT MayIn = LTRIM(RTRIM(MayInTTinh)), Nguon = 'KhuVuc:TamTinh'
                FROM hipos_DM_DS_KhuVuc WHERE RTRIM(StoreID) = @S AND ISNULL(MayInTTinh,'') <> ''
              UNION
              SELECT MayIn = LTRIM(RTRIM(MayInTToan)), Nguon = 'KhuVuc:ThanhToan'
                FROM hipos_DM_DS_KhuVuc WHERE RTRIM(StoreID) = @S AND ISNULL(MayInTToan,'') <> ''
              UNION
              SELECT MayIn = LTRIM(RTRIM(MayInKiemSL)), Nguon = 'KhuVuc:KiemSL'
                FROM hipos_DM_DS_KhuVuc WHERE RTRIM(StoreID) = @S AND ISNULL(MayInKiemSL,'') <> ''
              UNION
              SELECT MayIn = LTRIM(RTRIM(MayIn)), Nguon = 'CheBien'
                FROM hipos_DM_DS_MayInCheBien WHERE RTRIM(StoreID) = @S AND ISNULL(MayIn,'') <> ''
            """,
            new { S = (storeId ?? "").Trim() }, cancellationToken: ct));
        return rows.AsList();
    }
}
