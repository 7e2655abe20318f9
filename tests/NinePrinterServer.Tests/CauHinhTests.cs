using System.Security.Cryptography;
using System.Text;
using NinePrinterServer.Core.Options;
using NinePrinterServer.Core.Printing;
using NinePrinterServer.Core.Security;

namespace NinePrinterServer.Tests;

/// <summary>Mẫu gốc (ChepMauGoc), cấu hình agent.json (ConfigStore + ConnectionProtector) và cổng cấu hình (PassGate).</summary>
public class CauHinhTests
{
    [Fact]
    public void MauGoc_ChepBuSot_CapNhat_GiuBanSuaTay_VaTenCu()
    {
        using var mt = new MoiTruong();
        var goc = MauIn.ThuMucGocThucTe;
        var dich = mt.Opt.TemplateDir;
        string G(string f) => Path.Combine(goc, f);
        string D(string f) => Path.Combine(dich, f);
        Directory.CreateDirectory(G("du-lieu-mau"));
        try
        {
            File.WriteAllText(G("rptA.9rp"), "A1");
            File.WriteAllText(G("rptB.9rp"), "B1");
            File.WriteAllText(G("rptPhieuThanhToan.9rp"), "TT1");
            File.WriteAllText(G("du-lieu-mau/ban-hang.json"), "{}");
            File.WriteAllText(D("thanh-toan-80.9rp"), "tên cũ, sửa tay");

            Assert.Equal(4, MauIn.ChepMauGoc(dich, out var capNhat, mt.Opt));
            Assert.Equal(0, capNhat);
            Assert.Equal("A1", File.ReadAllText(D("rptA.9rp")));
            Assert.True(File.Exists(D("du-lieu-mau/ban-hang.json")));
            // Bản tên cũ đã sửa: giữ dưới tên mới (mẫu gốc không đè), tệp tên cũ cất vào _mau-ten-cu.
            Assert.Equal("tên cũ, sửa tay", File.ReadAllText(D("rptPhieuThanhToan.9rp")));
            Assert.False(File.Exists(D("thanh-toan-80.9rp")));
            Assert.True(File.Exists(D("_mau-ten-cu/thanh-toan-80.9rp")));

            // Mẫu gốc đổi: tệp chưa sửa được cập nhật, tệp sửa tay giữ nguyên, tệp bị xoá được chép lại.
            File.WriteAllText(D("rptB.9rp"), "B sửa tay");
            File.WriteAllText(G("rptA.9rp"), "A2");
            File.WriteAllText(G("rptB.9rp"), "B2");
            File.Delete(D("du-lieu-mau/ban-hang.json"));
            Assert.Equal(2, MauIn.ChepMauGoc(dich, out capNhat, mt.Opt));
            Assert.Equal(1, capNhat);
            Assert.Equal("A2", File.ReadAllText(D("rptA.9rp")));
            Assert.Equal("B sửa tay", File.ReadAllText(D("rptB.9rp")));
            Assert.True(File.Exists(D("du-lieu-mau/ban-hang.json")));
            Assert.Equal(0, MauIn.ChepMauGoc(goc, mt.Opt));   // đích là chính thư mục gốc
        }
        finally { Directory.Delete(goc, true); }
    }

    /// <summary>Mã hoá như web: AES-GCM, nonce 12 | tag 16 | dữ liệu, base64.</summary>
    private static string MaHoaWeb(string s, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var pt = Encoding.UTF8.GetBytes(s);
        var ct = new byte[pt.Length];
        var tag = new byte[16];
        using (var g = new AesGcm(key, 16)) g.Encrypt(nonce, pt, ct, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. ct]);
    }

    [Fact]
    public void CauHinh_ChuoiKetNoi_ThuongVaConnEnc()
    {
        using var mt = new MoiTruong();
        var p = Path.Combine(mt.ThuMuc, "agent.json");
        var opt = ConfigStore.Load(p);
        Assert.Equal(6, opt.MaMay.Length);
        Assert.Equal(opt.MaMay, ConfigStore.Load(p).MaMay);   // sinh một lần rồi giữ

        Assert.Equal("Server=a", ConfigStore.SetConnPlaintext(p, opt, " Server=a "));
        Assert.DoesNotContain("Server=a", File.ReadAllText(p));
        var kq = ConfigStore.ResolveConn(p, ConfigStore.Load(p));
        Assert.Equal(new ConnResult("Server=a"), kq);

        var key = RandomNumberGenerator.GetBytes(32);
        var enc = MaHoaWeb("Server=b", key);
        var p2 = Path.Combine(mt.ThuMuc, "agent2.json");
        Environment.SetEnvironmentVariable(ConnectionProtector.EnvKey, Convert.ToBase64String(key));
        try
        {
            kq = ConfigStore.ResolveConn(p2, new AgentOptions { ConnEnc = enc });
            Assert.Equal(new ConnResult("Server=b", VuaNang: true), kq);
            var daNang = ConfigStore.Load(p2);
            Assert.Equal("", daNang.ConnEnc);
            Assert.NotEmpty(daNang.ConnProtected);
            Assert.Equal("Server=b", ConfigStore.ResolveConn(p2, daNang).Conn);

            Environment.SetEnvironmentVariable(ConnectionProtector.EnvKey, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            kq = ConfigStore.ResolveConn(Path.Combine(mt.ThuMuc, "agent3.json"), new AgentOptions { ConnEnc = enc });
            Assert.Equal("", kq.Conn);
            Assert.Contains("key không khớp", kq.Loi);
            Assert.False(File.Exists(Path.Combine(mt.ThuMuc, "agent3.json")));
        }
        finally { Environment.SetEnvironmentVariable(ConnectionProtector.EnvKey, null); }

        // Key nhập trên màn hình (SetConnFromWeb); ConnProtected hỏng → Loi, không ném.
        Assert.Equal("Server=b", ConfigStore.SetConnFromWeb(p, opt, enc, Convert.ToBase64String(key)));
        Assert.Equal("Server=b", ConfigStore.ResolveConn(p, ConfigStore.Load(p)).Conn);
        Assert.NotNull(ConfigStore.ResolveConn(p, new AgentOptions { ConnProtected = Convert.ToBase64String(new byte[40]) }).Loi);
    }

    [Fact]
    public void CauHinh_AgentJsonHong_DungMacDinh_KhongGhiDe()
    {
        using var mt = new MoiTruong();
        var p = Path.Combine(mt.ThuMuc, "agent.json");
        File.WriteAllText(p, "{ \"Agent\": { \"AgentId\": ");

        var opt = ConfigStore.Load(p);

        Assert.Equal("", opt.AgentId);
        Assert.Contains("sai cú pháp", ConfigStore.LoiDocGanNhat);
        Assert.Equal("{ \"Agent\": { \"AgentId\": ", File.ReadAllText(p));
        Assert.Single(Directory.GetFiles(mt.ThuMuc, "agent.json.hong-*"));

        File.WriteAllText(p, "{ \"Agent\": { \"AgentId\": \"quan1\", /* ghi chú */ \"PollingMs\": 500, } }");
        opt = ConfigStore.Load(p);
        Assert.Null(ConfigStore.LoiDocGanNhat);
        Assert.Equal(("quan1", 500), (opt.AgentId, opt.PollingMs));
    }

    [Fact]
    public void CongCauHinh_PassGate()
    {
        // Pass mặc định không nằm sẵn trong chương trình: chỉ có khi biến môi trường đặt chúng.
        Environment.SetEnvironmentVariable("NINEPOS_PS_PASS", null);
        Assert.False(PassGate.Verify("9pos", ""));
        Environment.SetEnvironmentVariable("NINEPOS_PS_PASS", "obsaren;9pos");
        Assert.True(PassGate.Verify("9pos", ""));
        Assert.True(PassGate.Verify("obsaren", ""));
        Assert.False(PassGate.Verify("sai", ""));
        Assert.True(PassGate.DangDungMacDinh(""));

        var h = PassGate.Hash("mat-khau-moi");
        Assert.True(PassGate.Verify("mat-khau-moi", h));
        Assert.False(PassGate.Verify("9pos", h));
        Assert.False(PassGate.Verify("mat-khau-moi", "khong phai base64"));
        Assert.False(PassGate.DangDungMacDinh(h));
    }
}
