using Dapper;
using Microsoft.Data.SqlClient;
using NinePrinterServer.Core.Options;
using SqlServerGia;
using ThietBi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NinePrinterServer.Tests;

/// <summary>Môi trường một test: thư mục tạm, SQL Server giả trên cổng trống, máy in mạng giả, cấu hình trỏ vào chúng.</summary>
public sealed class MoiTruong : IDisposable
{
    public readonly string ThuMuc = Directory.CreateTempSubdirectory("nps-").FullName;
    private MayChuTds? _sql;
    private MayInMang? _mayIn;

    public MayChuTds Sql => _sql ??= MayChuTds.BatDau(Path.Combine(ThuMuc, "ninepos.db"));
    public string Cs => Sql.ChuoiKetNoi();
    public MayInMang MayIn => _mayIn ??= new MayInMang(Path.Combine(ThuMuc, "in-ra"));
    public string DiaChiMayIn => "127.0.0.1:" + MayIn.Cong;

    public AgentOptions Opt { get; } = new() { AgentId = "ag1", StoreId = "S1", PollingMs = 100, IpDoQuaSql = false };

    public MoiTruong()
    {
        Opt.TemplateDir = Path.Combine(ThuMuc, "mau");
        Opt.PngLogDir = ThuMuc;
        Directory.CreateDirectory(Opt.TemplateDir);
    }

    /// <summary>Chép mẫu gốc của chương trình (mau-9report-goc) vào thư mục mẫu của test.</summary>
    public void ChepMauPhieu()
    {
        foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "mau-in"), "*.9rp"))
            File.Copy(f, Path.Combine(Opt.TemplateDir, Path.GetFileName(f)));
    }

    public static string BanHang => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mau-in", "du-lieu-mau", "ban-hang.json"));

    public async Task<long> ThemJobAsync(string mau, string mayIn, string? noiDung = null, int soBan = 1)
    {
        await using var cn = new SqlConnection(Cs);
        return await cn.ExecuteScalarAsync<long>(
            "INSERT INTO ninepos_web_PrintJob(AgentId, StoreId, MayIn, MauPhieuIn, SoBan, NoiDung, QrField) " +
            "VALUES('ag1', 'S1', @mayIn, @mau, @soBan, @noiDung, 'HD0001'); SELECT last_insert_rowid()",
            new { mayIn, mau, soBan, noiDung = noiDung ?? BanHang });
    }

    public async Task<T> DocAsync<T>(string sql, object? p = null)
    {
        await using var cn = new SqlConnection(Cs);
        return await cn.ExecuteScalarAsync<T>(sql, p);
    }

    public async Task ChayAsync(string sql, object? p = null)
    {
        await using var cn = new SqlConnection(Cs);
        await cn.ExecuteAsync(sql, p);
    }

    /// <summary>Một cổng loopback không ai nghe.</summary>
    public static int CongTrong()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var cong = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return cong;
    }

    public void Dispose()
    {
        _mayIn?.Dispose();
        _sql?.Dispose();
        SqlConnection.ClearAllPools();
        try { Directory.Delete(ThuMuc, true); } catch { }
    }
}
