using System.Threading.Channels;
using NinePrinterServer.Core.Models;
using NinePrinterServer.Core.Printing;

namespace NinePrinterServer.Tests;

/// <summary>Hàng đợi in (PollingService → NorneTraPrinter → EscPosRaw), ESC/POS thô và chọn mẫu.</summary>
public class InTests
{
    private static readonly byte[] LenhCat = { 0x1D, 0x56, 0x42, 0x00 };

    /// <summary>Chạy PollingService tới khi đủ số job xong; trả các lần JobDone.</summary>
    private static async Task<List<(PrintJob job, bool ok)>> ChayPollingAsync(MoiTruong mt, int soLan, Action<PollingService>? them = null)
    {
        var kenh = Channel.CreateUnbounded<(PrintJob, bool)>();
        var ps = new PollingService(mt.Opt, mt.Cs);
        ps.JobDone += (j, ok) => kenh.Writer.TryWrite((j, ok));
        them?.Invoke(ps);
        ps.Start();
        var ra = new List<(PrintJob, bool)>();
        try
        {
            using var han = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            while (ra.Count < soLan) ra.Add(await kenh.Reader.ReadAsync(han.Token));
        }
        finally { ps.Stop(); }
        return ra;
    }

    [Fact]
    public async Task HangDoiIn_JobQueued_InRaMayIn_VaGhiPrinted()
    {
        using var mt = new MoiTruong();
        mt.ChepMauPhieu();
        var nhan = new TaskCompletionSource<string>();
        mt.MayIn.DaNhan += tep => nhan.TrySetResult(tep);
        var id = await mt.ThemJobAsync("rptPhieuThanhToan", mt.DiaChiMayIn);

        var xong = await ChayPollingAsync(mt, 1);

        Assert.Equal(id, xong[0].job.JobId);
        Assert.True(xong[0].ok);
        Assert.Equal("printed", await mt.DocAsync<string>("SELECT State FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
        Assert.NotNull(await mt.DocAsync<DateTime?>("SELECT PrintedAt FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
        var b = File.ReadAllBytes(await nhan.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 72, 0 }, b[..8]);   // ESC @, GS v 0, 576 chấm = 72 byte
        Assert.Equal(LenhCat, b[^4..]);
    }

    [Fact]
    public async Task HangDoiIn_ThieuMau_Failed_VaBaoThieuMau()
    {
        using var mt = new MoiTruong();
        var id = await mt.ThemJobAsync("rptKhongCo", mt.DiaChiMayIn);
        string? thieu = null;

        var xong = await ChayPollingAsync(mt, 1, ps => ps.ThieuMau += m => thieu = m);

        Assert.False(xong[0].ok);
        Assert.Contains("rptKhongCo", thieu);
        Assert.Equal("failed", await mt.DocAsync<string>("SELECT State FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
        Assert.Contains("rptKhongCo", await mt.DocAsync<string>("SELECT Error FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
    }

    [Fact]
    public async Task HangDoiIn_MayInTuChoi_InLai_RoiFailedKhiHetLanThu()
    {
        using var mt = new MoiTruong();
        mt.ChepMauPhieu();
        mt.Opt.MaxAttempts = 2;
        var id = await mt.ThemJobAsync("rptPhieuThanhToan", "127.0.0.1:" + MoiTruong.CongTrong());

        var xong = await ChayPollingAsync(mt, 2);

        Assert.Equal(new[] { 1, 2 }, xong.Select(x => x.job.Attempts));
        Assert.All(xong, x => Assert.False(x.ok));
        Assert.Equal("failed", await mt.DocAsync<string>("SELECT State FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
        Assert.Contains("IOException", await mt.DocAsync<string>("SELECT Error FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
        var loi = Directory.GetFiles(Path.Combine(mt.ThuMuc, "errors"), $"job-{id}-*.txt");
        Assert.NotEmpty(loi);
        Assert.Contains("rptPhieuThanhToan", File.ReadAllText(loi[0]));
    }

    [Fact]
    public void EscPosTho_DocHex()
    {
        Assert.Equal(new byte[] { 0x1B, 0x42, 0x03, 0x02 }, EscPosRaw.DocHex("1B 42 03 02", out var loi));
        Assert.Null(loi);
        Assert.Equal(new byte[] { 0x1B, 0x42, 0x1B, 0x42, 0x03 }, EscPosRaw.DocHex("0x1B,0x42;1b4203", out _));
        Assert.Null(EscPosRaw.DocHex("1B 4G", out loi));
        Assert.Contains("4G", loi);
        Assert.Null(EscPosRaw.DocHex("1B423", out loi));
        Assert.Contains("2 chữ số", loi);
        Assert.Null(EscPosRaw.DocHex(string.Concat(Enumerable.Repeat("00 ", 33)), out loi));
        Assert.Contains("tối đa 32", loi);
    }

    [Fact]
    public async Task EscPosTho_GuiNhieuBan_LenhCuoiChiSauBanCuoi()
    {
        using var mt = new MoiTruong();
        var nhan = Channel.CreateUnbounded<string>();
        mt.MayIn.DaNhan += t => nhan.Writer.TryWrite(t);

        var kq = await EscPosRaw.GuiAsync(EscPosRaw.Kieu.Ip, mt.DiaChiMayIn, new byte[] { 0x1B, 0x42, 0x03, 0x02 }, 2,
            0, 2000, 2000, CancellationToken.None, lenhCuoi: LenhCat);

        Assert.True(kq.Ok, kq.Message);
        var ban = new List<byte[]>();
        for (int i = 0; i < 2; i++) ban.Add(File.ReadAllBytes(await nhan.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))));
        Assert.Contains(new byte[] { 0x1B, 0x42, 0x03, 0x02 }, ban);
        Assert.Contains(new byte[] { 0x1B, 0x42, 0x03, 0x02, 0x1D, 0x56, 0x42, 0x00 }, ban);
        Assert.False((await EscPosRaw.GuiAsync(EscPosRaw.Kieu.Ip, "", new byte[] { 1 }, 1, 0, 200, 200, default)).Ok);
    }

    [Fact]
    public void ChonMau_DoiMau9Report_ThieuTep_ThieuMau()
    {
        using var mt = new MoiTruong();
        var tm = mt.Opt.TemplateDir;
        File.WriteAllText(Path.Combine(tm, "rptPhieuThanhToan.9rp"), "{}");
        File.WriteAllText(Path.Combine(tm, "rptRieng.9rp"), "{}");

        Assert.Equal(Path.Combine(tm, "rptPhieuThanhToan.9rp"), MauIn.ChonMau("rptPhieuThanhToan.frx", mt.Opt, out var ghiChu));
        Assert.Null(ghiChu);
        mt.Opt.DoiMau9Report["rptPhieuThanhToan"] = "rptRieng";
        Assert.Equal(Path.Combine(tm, "rptRieng.9rp"), MauIn.ChonMau("rptPhieuThanhToan", mt.Opt, out ghiChu));
        mt.Opt.DoiMau9Report["rptPhieuThanhToan"] = "rptMat";
        Assert.Equal(Path.Combine(tm, "rptPhieuThanhToan.9rp"), MauIn.ChonMau("rptPhieuThanhToan", mt.Opt, out ghiChu));
        Assert.Contains("rptMat.9rp", ghiChu);
        // Ánh xạ về tên cũ của chính mẫu này bị bỏ qua.
        mt.Opt.DoiMau9Report["rptPhieuThanhToan"] = "thanh-toan-80";
        Assert.Equal(Path.Combine(tm, "rptPhieuThanhToan.9rp"), MauIn.ChonMau("rptPhieuThanhToan", mt.Opt, out ghiChu));
        Assert.Null(ghiChu);

        var ex = Assert.Throws<ThieuMau9Report>(() => MauIn.ChonMau("rptKhongCo", mt.Opt, out _));
        Assert.Equal("rptKhongCo.frx", ex.TenMau);
        Assert.Equal(Path.Combine(tm, "rptKhongCo.9rp"), ex.DuongDan9rp);
        Assert.Throws<InvalidOperationException>(() => MauIn.ChonMau(" ", mt.Opt, out _));
    }
}
