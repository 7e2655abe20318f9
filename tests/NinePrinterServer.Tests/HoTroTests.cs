using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NinePrinterServer.Core.HoTro;
using NinePrinterServer.Core.Printing;
using ThietBi;

namespace NinePrinterServer.Tests;

/// <summary>Hỗ trợ từ xa (RustDeskCaiDat trên stubs/rustdesk) và đường in theo tên máy in Windows (stubs/winspool).</summary>
public class HoTroTests
{
    private const string Key = "OeVuKk5nlHiXp+V9ALmSxHxt3a0h1L0dQtZW8yEXJ0k=";

    private sealed class GhiLog(List<string> ds) : IProgress<string>
    {
        public void Report(string s) { lock (ds) ds.Add(s); }
    }

    [Fact]
    public async Task RustDesk_TaiCai_DichVu_CauHinh_MatKhau_Id()
    {
        using var mt = new MoiTruong();
        var stub = Path.Combine(AppContext.BaseDirectory, "rustdesk");
        var tep = Directory.CreateDirectory(Path.Combine(mt.ThuMuc, "tep")).FullName;
        // Bộ cài tải về chính là rustdesk.exe giả, độn thêm cho đủ cỡ một bộ cài (≥ 1 MB).
        File.WriteAllText(Path.Combine(tep, "rustdesk.msi"), File.ReadAllText(Path.Combine(stub, "rustdesk.exe"))
            + string.Concat(Enumerable.Repeat("# độn cho đủ cỡ bộ cài\n", 50000)));
        using var web = new DichVuWeb(tep, MoiTruong.CongTrong());
        var cwdCu = Environment.CurrentDirectory;
        var pathCu = Environment.GetEnvironmentVariable("PATH");
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(mt.ThuMuc, "lam-viec")).FullName;
        Environment.SetEnvironmentVariable("PATH", stub + ":" + pathCu);
        var dauCai = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "9pos", "hotrotuxa.dat");
        if (File.Exists(dauCai)) File.Delete(dauCai);
        try
        {
            Assert.False(RustDeskCaiDat.DaCai);
            var log = new List<string>();
            var cd = new RustDeskCaiDat("127.0.0.1", Key, "matkhau9", $"http://127.0.0.1:{web.Cong}/files/rustdesk.msi", new GhiLog(log));
            using var cts = new CancellationTokenSource();

            var kq = await cd.ChayAsync(cts.Token);
            cts.Cancel();

            Assert.Matches("^[0-9]{9}$", kq.Id);
            Assert.Equal(new RustDeskKetQua(kq.Id, true, true), kq);
            Assert.True(RustDeskCaiDat.DaCai);
            Assert.True(await RustDeskCaiDat.DichVuChayAsync());
            Assert.Equal("auto", File.ReadAllText(".rustdesk-gia/khoidong").Trim());
            Assert.True(RustDeskCaiDat.DaDongBo("127.0.0.1", Key, "matkhau9"));
            Assert.False(RustDeskCaiDat.DaDongBo("127.0.0.1", Key, "khac1234"));
            Assert.Equal(kq.Id, await RustDeskCaiDat.LayIdAsync());
            Assert.Contains(log, l => l.Contains("Đã cài đặt xong"));
            Assert.Contains(log, l => l.Contains("KHÔNG kết nối được máy chủ cổng 21116"));
        }
        finally
        {
            Environment.CurrentDirectory = cwdCu;
            Environment.SetEnvironmentVariable("PATH", pathCu);
        }
    }

    [Fact]
    public void RustDesk_KiemTraThamSo_VaChuoiCauHinh()
    {
        var log = new GhiLog([]);
        Assert.Throws<ArgumentException>(() => new RustDeskCaiDat(" ", Key, "matkhau9", "", log));
        Assert.Throws<ArgumentException>(() => new RustDeskCaiDat("may.chu", "", "matkhau9", "", log));
        Assert.Throws<ArgumentException>(() => new RustDeskCaiDat("may.chu", Key, "12345", "", log));
        Assert.Throws<ArgumentException>(() => new RustDeskCaiDat("may chu", Key, "matkhau9", "", log));
        Assert.Throws<ArgumentException>(() => new RustDeskCaiDat("may.chu", "k\"ey", "matkhau9", "", log));
        Assert.Throws<ArgumentException>(() => new RustDeskCaiDat("may.chu", Key, "mat khau", "", log));
        _ = new RustDeskCaiDat(" may.chu:21116 ", Key, "matkhau9", "", log);

        var s = RustDeskCaiDat.TaoChuoiCauHinh("may.chu", Key);
        Assert.DoesNotContain('=', s);
        var b64 = new string(s.Reverse().ToArray()).Replace('-', '+').Replace('_', '/');
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '=')));
        Assert.Equal(new Dictionary<string, string> { ["host"] = "may.chu", ["relay"] = "may.chu", ["api"] = "", ["key"] = Key },
            JsonSerializer.Deserialize<Dictionary<string, string>>(json));
    }

    [DllImport("libc")]
    private static extern int setenv(string ten, string giaTri, int ghiDe);

    [Fact]
    public async Task EscPosRaw_MayInWindows_QuaSpooler()
    {
        using var mt = new MoiTruong();
        var thuMuc = Directory.CreateDirectory(Path.Combine(mt.ThuMuc, "winspool")).FullName;
        File.WriteAllBytes(Path.Combine(thuMuc, "XP-80 Quầy"), []);
        setenv("WINSPOOL_GIA", thuMuc, 1);

        var kq = await EscPosRaw.GuiAsync(EscPosRaw.Kieu.MayInWindows, "XP-80 Quầy", [0x1B, 0x40, 0x41], 2, 0, 200, 200,
            CancellationToken.None, lenhCuoi: [0x1D, 0x56, 0x42, 0x00]);

        Assert.True(kq.Ok, kq.Message);
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x41, 0x1B, 0x40, 0x41, 0x1D, 0x56, 0x42, 0x00 }, File.ReadAllBytes(Path.Combine(thuMuc, "XP-80 Quầy")));
        kq = await EscPosRaw.GuiAsync(EscPosRaw.Kieu.MayInWindows, "May Khong Co", [0x1B], 1, 0, 200, 200, CancellationToken.None);
        Assert.False(kq.Ok);
        Assert.StartsWith("không mở được máy in \"May Khong Co\"", kq.Message);
    }
}
