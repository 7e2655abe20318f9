using Dapper;
using Microsoft.Data.SqlClient;

namespace NinePrinterServer.Core.Data;

/// <summary>
/// Kết quả cố gắng ghi IP quản lý máy in.
/// </summary>
public sealed class KetQuaIpQuan
{
    /// <summary>
    /// "BOQUA-THIEUOBJECT" is compared for exact equality nowhere, so it leaves ThanhCong,
    /// BoQuaViNoiBo and BiTuChoi all false.
    /// </summary>
    public string KetQua { get; set; } = "";   // OK | BOQUA | TUCHOI | BOQUA-THIEUOBJECT
    public string? IP { get; set; }
    public string? DanhSach { get; set; }
    public string? MoTa { get; set; }

    /// <summary>true khi SP xác nhận OK.</summary>
    public bool ThanhCong => string.Equals(KetQua, "OK", StringComparison.OrdinalIgnoreCase);
    /// <summary>IP bị SP bỏ qua.</summary>
    public bool BoQuaViNoiBo => string.Equals(KetQua, "BOQUA", StringComparison.OrdinalIgnoreCase);
    /// <summary>IP bị SP từ chối.</summary>
    public bool BiTuChoi => string.Equals(KetQua, "TUCHOI", StringComparison.OrdinalIgnoreCase);
    /// <summary>Thành công nhưng SP có trả kèm mô tả cảnh báo.</summary>
    public bool CoCanhBao => ThanhCong && !string.IsNullOrWhiteSpace(MoTa);
}

/// <summary>
/// Đẩy IP máy trạm qua SP <c>ninepos_web_PrintJob_UpdateClientIP</c>.
/// Lỗi <c>2812</c> (thiếu SP) được ném lại cho caller; các lỗi SQL khác trả
/// <see cref="KetQuaIpQuan"/> trạng thái BOQUA.
/// </summary>
public sealed class IpQuanRepository
{
    private const int ErrKhongCoSP = 2812;   // "Could not find stored procedure"
    private readonly string _cs;

    /// <param name="connectionString">Chuỗi kết nối SQL Server.</param>
    /// <param name="connectTimeoutGiay">Connect Timeout (giây), tối thiểu 2.</param>
    public IpQuanRepository(string connectionString, int connectTimeoutGiay = 5)
    {
        try
        {
            // Out-of-range values are raised to 2 seconds, so 0 or -1 becomes 2.
            _cs = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = Math.Max(2, connectTimeoutGiay),
            }.ConnectionString;
        }
        catch
        {
            _cs = connectionString;   // chuỗi xấu — mọi lần gọi vẫn cho lỗi rõ
        }
    }

    /// <summary>Dọn pool — gọi sau khi DB chập chờn quá lâu để pool không gồm kết nối chết.</summary>
    public void XoaPool()
    {
        try
        {
            using var cn = new SqlConnection(_cs);
            // ClearPool only affects the pool keyed by this exact string, so it must be the same
            // _cs the other methods open connections with.
            SqlConnection.ClearPool(cn);
        }
        catch
        {
            // Không ảnh hưởng — nếu chuỗi xấu thì ctor đã bắt rồi.
        }
    }

    /// <summary>
    /// IP SQL thấy cho chính kết nối hiện tại — <c>client_net_address</c> trong
    /// <c>sys.dm_exec_connections</c>. Trả <c>null</c> nếu không đọc được.
    /// </summary>
    public async Task<string?> DocIpKetNoiAsync(CancellationToken ct = default)
    {
        // Every failure returns null, including cancellation, so callers cannot tell a cancelled
        // read from an unreadable address.
        try
        {
            await using var conn = new SqlConnection(_cs);
            return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT client_net_address FROM sys.dm_exec_connections WHERE session_id = @@SPID",
                cancellationToken: ct));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Đọc giá trị cấu hình <c>MaCH = 'IP_QUAN'</c> của cửa hàng.
    /// </summary>
    public async Task<string?> DocIpQuanAsync(string storeId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        // There is no try here, so SQL errors reach the caller. A null StoreID is compared as an
        // empty string, and trailing spaces are ignored on both sides.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT TOP 1 GiaTri FROM dbo.hipos_sys_CauHinh_Client
              WHERE MaCH = N'IP_QUAN' AND RTRIM(ISNULL(StoreID, N'')) = RTRIM(@StoreID)
            """,
            new { StoreID = storeId }, cancellationToken: ct));
    }

    /// <summary>
    /// Gọi SP cập nhật IP của máy trạm cho cửa hàng <paramref name="storeId"/>.
    /// </summary>
    public async Task<KetQuaIpQuan> CapNhatAsync(
        string storeId, string nguon = "PrintServer",
        int giuGio = 48, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        try
        {
            // Dapper turns the anonymous object's property names into @-parameters, so they must
            // match the stored procedure's parameter names, including @giuGio.
            var r = await conn.QueryFirstOrDefaultAsync<KetQuaIpQuan>(new CommandDefinition(
                "dbo.ninepos_web_PrintJob_UpdateClientIP",
                new
                {
                    StoreID = storeId,
                    HostName = Environment.MachineName,
                    IPDiaChi = (string?)null,          // NULL → SP tự lấy địa chỉ kết nối
                    Nguon = nguon,                     // "PrintServer" — nhận diện giao dịch từ PrintServer
                    giuGio,
                },
                commandType: System.Data.CommandType.StoredProcedure,
                commandTimeout: 5,                     // UPDATE 1 bản ghi — 5 giây là thừa
                cancellationToken: ct));
            // A procedure that returns no row maps to BOQUA-THIEUOBJECT rather than null.
            return r ?? new KetQuaIpQuan { KetQua = "BOQUA-THIEUOBJECT" };
        }
        catch (SqlException sqlEx) when (sqlEx.Number == ErrKhongCoSP)
        {
            throw;   // không tự nuốt — để caller biết SP chưa có
        }
        // Các lỗi khác (timeout, deadlock, quyền, rollback…) → trả BOQUA để
        // thao tác CHÍNH không lỗi theo.
        catch (SqlException)     { return new KetQuaIpQuan { KetQua = "BOQUA" }; }
        catch (InvalidOperationException) { return new KetQuaIpQuan { KetQua = "BOQUA" }; }
    }
}
