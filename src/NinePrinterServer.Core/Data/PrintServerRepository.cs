using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
namespace NinePrinterServer.Core.Data;

public sealed class TrangThaiMaMay
{
    public bool LaChinh { get; set; }
    public bool DaDangKy { get; set; }
    public string? MaMayChinh { get; set; }
    public string? MayChinh { get; set; }
    public int SoMayDangKy { get; set; }
}

public sealed class PrintServerRepository
{
    // Ma loi "SP chua duoc tao" (msgnumber): bat rieng ma nay de SP la tinh
    // nang khong bat buoc.
    private const int ErrKhongCoSP = 2812;

    // Bo ky tu de xuat don gian, khong bao gom ky tu de lam lan (0/o/1/l/i).
    private const string BoKyTu = "abcdefghjkmnpqrstuvwxyz23456789";

    private readonly string _cs;

    public PrintServerRepository(string connectionString, int connectTimeoutGiay = 8)
    {
        // Gioi han thoi gian ket noi (toi thieu 2s); chuoi ket noi khong hop le
        // thi dung nguyen ban.
        try
        {
            var b = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = Math.Max(2, connectTimeoutGiay),
            };
            _cs = b.ConnectionString;
        }
        catch
        {
            _cs = connectionString;
        }
    }

    public static string SinhMaMay(int doDai = 6)
    {
        var chars = new char[doDai];
        for (var i = 0; i < doDai; i++)
            chars[i] = BoKyTu[System.Security.Cryptography.RandomNumberGenerator.GetInt32(BoKyTu.Length)];
        return new string(chars);
    }

    public async Task<TrangThaiMaMay> DangKyAsync(string maMay, string agentId, string storeId,
        bool datLamChinh, string? ghiChu = null, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        try
        {
            return await conn.QueryFirstOrDefaultAsync<TrangThaiMaMay>(new CommandDefinition(
                "dbo.ninepos_web_DangKyMaMay",
                new { MaMay = maMay, AgentId = agentId, StoreId = storeId, DatLamChinh = datLamChinh, GhiChu = ghiChu },
                commandType: CommandType.StoredProcedure, cancellationToken: ct))
                ?? new TrangThaiMaMay();
        }
        catch (SqlException ex) when (ex.Number == ErrKhongCoSP)
        {
            // SP chua duoc ap dung: tinh nang khong bat buoc, tra ve rong.
            return new TrangThaiMaMay();
        }
    }

    public async Task<TrangThaiMaMay> KiemTraAsync(string maMay, string agentId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        try
        {
            return await conn.QueryFirstOrDefaultAsync<TrangThaiMaMay>(new CommandDefinition(
                "dbo.ninepos_web_KiemTraMaMay",
                new { MaMay = maMay, AgentId = agentId },
                commandType: CommandType.StoredProcedure, cancellationToken: ct))
                ?? new TrangThaiMaMay();
        }
        catch (SqlException ex) when (ex.Number == ErrKhongCoSP)
        {
            return new TrangThaiMaMay();
        }
    }
}
