using System.Threading.Channels;
using NinePrinterServer.Core.Data;
using NinePrinterServer.Core.Net;
using NinePrinterServer.Core.Printing;
using ThietBi;

namespace NinePrinterServer.Tests;

/// <summary>Các việc cần CSDL, chạy trên SQL Server giả: thử kết nối, chẩn đoán, xem hàng đợi, mã máy, IP quán.</summary>
public class CsdlTests
{
    [Fact]
    public async Task ThuKetNoi_DuObject_ThieuBang_KhongToi_ChuoiSai()
    {
        using var mt = new MoiTruong();
        await mt.ChayAsync("INSERT INTO hipos_sys_Store VALUES('C1', 'S0', 'Quán khác'), ('C1', 'S1 ', 'Quán Một')");
        await mt.ThemJobAsync("rptA", "p");
        await mt.ThemJobAsync("rptA", "p");
        await mt.ChayAsync("UPDATE ninepos_web_PrintJob SET State = 'printed' WHERE JobId = 1");

        var kq = await ConnectionTester.ThuAsync(mt.Cs, "S1");
        Assert.True(kq.ThanhCong, kq.ThongDiep);
        Assert.Equal(("Quán Một", "S1"), (kq.Store!.TenStore, kq.Store.StoreID));
        Assert.Empty(kq.ObjectThieu!);
        Assert.Equal(1, kq.JobDangCho);
        Assert.Equal(("127.0.0.1,", "ninepos"), (kq.Server![..10], kq.Database));

        await mt.ChayAsync("DROP TABLE ninepos_web_PrintJob");
        kq = await ConnectionTester.ThuAsync(mt.Cs, "S1");
        Assert.True(kq.ThanhCong);
        Assert.Equal(new[] { "ninepos_web_PrintJob" }, kq.ObjectThieu);
        Assert.Contains("thiếu 1/4", kq.ThongDiep);
        Assert.Equal(-1, kq.JobDangCho);

        kq = await ConnectionTester.ThuAsync($"Server=127.0.0.1,{MoiTruong.CongTrong()};User ID=a;Password=b;Encrypt=False;Connect Timeout=2", null);
        Assert.False(kq.ThanhCong);
        Assert.StartsWith("Không kết nối / truy vấn được SQL Server.", kq.ThongDiep);
        Assert.DoesNotContain("This failure occurred", kq.ThongDiep);

        kq = await ConnectionTester.ThuAsync("Server=x;Khoa La=1", null);
        Assert.False(kq.ThanhCong);
        Assert.StartsWith("Chuỗi kết nối không hợp lệ", kq.ThongDiep);
    }

    [Fact]
    public async Task ChanDoan_CuaHang_VaMayInKhaiBao()
    {
        using var mt = new MoiTruong();
        await mt.ChayAsync("""
            INSERT INTO hipos_sys_Store VALUES('C1', 'S0', 'Quán khác'), ('C1', 'S1', 'Quán Một');
            INSERT INTO hipos_DM_DS_KhuVuc VALUES('S1', ' tam-tinh ', 'thanh-toan', ''), ('S1', NULL, 'thanh-toan', 'kiem-sl'), ('S0', 'khac', NULL, NULL);
            INSERT INTO hipos_DM_DS_MayInCheBien VALUES('S1 ', 'bep'), ('S1', '');
            """);
        var repo = new DiagnosticsRepository(mt.Cs);

        Assert.Equal("Quán Một", (await repo.GetStoreInfoAsync("S1")).TenStore);
        Assert.Equal("Quán khác", (await repo.GetStoreInfoAsync(null)).TenStore);
        Assert.Equal("", (await repo.GetStoreInfoAsync("S9")).TenStore);

        var ds = (await repo.GetConfiguredPrintersAsync(" S1 ")).Select(p => (p.MayIn, p.Nguon)).OrderBy(x => x.Nguon).ToList();
        Assert.Equal(new[] { ("bep", "CheBien"), ("kiem-sl", "KhuVuc:KiemSL"), ("tam-tinh", "KhuVuc:TamTinh"), ("thanh-toan", "KhuVuc:ThanhToan") }, ds);
    }

    [Fact]
    public async Task HangDoi_GanNhat_VaInLaiJobLoi()
    {
        using var mt = new MoiTruong();
        mt.ChepMauPhieu();
        for (int i = 0; i < 3; i++) await mt.ThemJobAsync("rptPhieuThanhToan", mt.DiaChiMayIn);
        await mt.ChayAsync("UPDATE ninepos_web_PrintJob SET State = 'failed', Error = 'kẹt giấy', Attempts = 3 WHERE JobId = 2; " +
                           "UPDATE ninepos_web_PrintJob SET State = 'printed' WHERE JobId <> 2");
        var repo = new PrintJobRepository(mt.Cs);

        var ds = await repo.RecentAsync("ag1", 2);
        Assert.Equal(new long[] { 3, 2 }, ds.Select(j => j.JobId));
        Assert.Equal(("failed", "kẹt giấy"), (ds[1].State, ds[1].Error));
        Assert.Empty(await repo.RecentAsync("agKhac"));

        await repo.RequeueAsync(2);
        var nhan = new TaskCompletionSource<bool>();
        var ps = new PollingService(mt.Opt, mt.Cs);
        ps.JobDone += (j, ok) => nhan.TrySetResult(j.JobId == 2 && ok);
        ps.Start();
        try { Assert.True(await nhan.Task.WaitAsync(TimeSpan.FromSeconds(30))); }
        finally { ps.Stop(); }
        var job2 = (await repo.RecentAsync("ag1")).Single(j => j.JobId == 2);
        Assert.Equal("printed", job2.State);
        Assert.Null(job2.Error);
    }

    [Fact]
    public async Task MaMay_MayChinh_VaDoiChuQuyen()
    {
        using var mt = new MoiTruong();
        var repo = new PrintServerRepository(mt.Cs);
        var a = await repo.DangKyAsync("mayA", "ag1", "S1", datLamChinh: false, ghiChu: "Quầy 1");
        Assert.True(a.LaChinh && a.DaDangKy);
        var b = await repo.DangKyAsync("mayB", "ag1", "S1", datLamChinh: false);
        Assert.False(b.LaChinh);
        Assert.Equal(("mayA", "Quầy 1", 2), (b.MaMayChinh, b.MayChinh, b.SoMayDangKy));
        Assert.False((await repo.KiemTraAsync("mayZ", "ag1")).DaDangKy);

        mt.Opt.MaMay = "mayA";
        var quyen = Channel.CreateUnbounded<bool>();
        var ps = new PollingService(mt.Opt, mt.Cs);
        ps.DoiChuQuyen += (laChinh, _) => quyen.Writer.TryWrite(laChinh);
        ps.Start();
        try
        {
            using var han = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Assert.True(await quyen.Reader.ReadAsync(han.Token));       // đăng ký khi vòng lặp bắt đầu

            b = await repo.DangKyAsync("mayB", "ag1", "S1", datLamChinh: true);
            Assert.True(b.LaChinh);
            ps.KiemTraLaiNgay();
            Assert.False(await quyen.Reader.ReadAsync(han.Token));
            Assert.False(ps.LaMayInChinh);

            var id = await mt.ThemJobAsync("rptA", "p");
            await Task.Delay(500);
            Assert.Equal("queued", await mt.DocAsync<string>("SELECT State FROM ninepos_web_PrintJob WHERE JobId = @id", new { id }));
            Assert.Null(await new PrintJobRepository(mt.Cs).DequeueAsync("ag1", null, "mayA"));
            Assert.Equal(id, (await new PrintJobRepository(mt.Cs).DequeueAsync("ag1", null, "mayB"))!.JobId);
        }
        finally { ps.Stop(); }
    }

    [Fact]
    public async Task IpQuan_KiemTraNgay_VongLap_TuChoi()
    {
        using var mt = new MoiTruong();
        using var web = new DichVuWeb(mt.ThuMuc, MoiTruong.CongTrong());
        mt.Opt.IpDichVuDo = [$"http://127.0.0.1:{web.Cong}/ip"];
        var log = new List<string>();

        mt.Opt.IpDoQuaSql = true;
        using (var sv = new IpQuanService(mt.Opt, mt.Cs))
        {
            sv.Log += log.Add;
            Assert.Equal("IP quán: 127.0.0.1   |   IP_QUAN hiện tại: 127.0.0.1", await sv.KiemTraNgayAsync());
            Assert.Contains(log, l => l.Contains("địa chỉ nội bộ (127.0.0.1)"));
        }

        mt.Opt.IpDoQuaSql = false;
        await mt.ChayAsync("DELETE FROM hipos_sys_CauHinh_Client");
        using (var sv = new IpQuanService(mt.Opt, mt.Cs))
        {
            var capNhat = new TaskCompletionSource();
            sv.DaCapNhat += () => capNhat.TrySetResult();
            sv.Start();
            Assert.True(sv.DangChay);
            await capNhat.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal("127.0.0.1", await new IpQuanRepository(mt.Cs).DocIpQuanAsync("S1"));
            sv.Stop();
            for (int i = 0; i < 100 && sv.DangChay; i++) await Task.Delay(100);
            Assert.False(sv.DangChay);

            await mt.ChayAsync("INSERT INTO zalbero_web_IPQuan_LoginChoPhep VALUES('login_khac')");
            Assert.StartsWith("KHÔNG cập nhật được (TUCHOI): Login ps", await sv.KiemTraNgayAsync());
        }

        mt.Opt.CapNhatIpQuan = false;
        using (var sv = new IpQuanService(mt.Opt, mt.Cs))
            Assert.Contains("TẮT", await sv.KiemTraNgayAsync());
    }

    [Fact]
    public async Task IpCongKhai_DichVuLoi_ThuDichVuKe_TuChoiKhongPhaiIp()
    {
        using var mt = new MoiTruong();
        using var web = new DichVuWeb(mt.ThuMuc, MoiTruong.CongTrong());
        File.WriteAllText(Path.Combine(mt.ThuMuc, "html.txt"), "<html>1.2.3.4</html>");
        File.WriteAllText(Path.Combine(mt.ThuMuc, "chu.txt"), "xin chào bạn");
        var goc = $"http://127.0.0.1:{web.Cong}";

        using (var ip = new IpCongKhai([$"http://127.0.0.1:{MoiTruong.CongTrong()}/ip", goc + "/files/khong-co", goc + "/ip"], 2))
            Assert.Equal("127.0.0.1", await ip.DoAsync());
        using (var ip = new IpCongKhai([goc + "/files/html.txt", goc + "/files/chu.txt"], 2))
            Assert.Null(await ip.DoAsync());
    }
}
