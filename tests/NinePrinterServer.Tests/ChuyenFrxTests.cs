using System.Text.Json;
using NinePrinterServer.Core.Printing;
using NorneTra.ChuyenFrx;

namespace NinePrinterServer.Tests;

/// <summary>Chuyển .frx → .9rp: MauIn.CanChuyen + MauIn.ChuyenMot → BoChuyenFrx, và các quy tắc dịch của NguCanhFrx.</summary>
public class ChuyenFrxTests
{
    private const string Frx = """
        <?xml version="1.0" encoding="utf-8"?>
        <Report>
          <Dictionary>
            <Total Name="Total1" Expression="[dataPhieu.ThanhTien]" Evaluator="Data1" TotalType="Sum"/>
          </Dictionary>
          <ReportPage Name="Page1" PaperWidth="80" LeftMargin="0" RightMargin="0">
            <ReportTitleBand Name="ReportTitle1" Height="37.8">
              <TextObject Name="Text1" Width="302.4" Height="18.9" Text="[dt_info.TenCuaHang]" Font="Arial, 12pt, style=Bold" HorzAlign="Center"/>
            </ReportTitleBand>
            <DataBand Name="Data1" Height="18.9" DataSource="dataPhieu" Filter="[dataPhieu.SL] &gt; 0">
              <TextObject Name="Text2" Width="200" Height="18.9" Text="[dataPhieu.TenMon][IIf([dataPhieu.SL] &gt; 1, &quot; x&quot;, &quot;&quot;)]"/>
              <TextObject Name="Text3" Left="200" Width="102.4" Height="18.9" Text="[dataPhieu.ThanhTien]" Format="Number" Format.DecimalDigits="0"/>
            </DataBand>
            <ReportSummaryBand Name="ReportSummary1" Height="120">
              <LineObject Name="Line1" Width="302.4"/>
              <TextObject Name="Text4" Top="4" Width="302.4" Height="18.9" Text="Tổng: [Total1]"/>
              <PictureObject Name="Picture1" Top="24" Width="94.5" Height="94.5" DataColumn="Table1.QR"/>
            </ReportSummaryBand>
          </ReportPage>
        </Report>
        """;

    [Fact]
    public void ChuyenFrx_Thanh9rp_QuaMauIn()
    {
        using var mt = new MoiTruong();
        var tm = mt.Opt.TemplateDir;
        var frx = Path.Combine(tm, "phieuThu.frx");
        File.WriteAllText(frx, Frx);
        File.WriteAllText(Path.Combine(tm, "daCo.frx"), Frx);
        File.WriteAllText(Path.Combine(tm, "daCo.9rp"), "{}");
        File.WriteAllText(Path.Combine(tm, "anhXa.frx"), Frx);
        mt.Opt.DoiMau9Report["anhXa"] = "daCo";
        Assert.Equal(new[] { Path.Combine(tm, "anhXa.frx"), frx }, MauIn.CanChuyen(tm));
        Assert.Equal(new[] { frx }, MauIn.CanChuyen(tm, mt.Opt));

        var kq = MauIn.ChuyenMot(frx, tm);

        var r = JsonDocument.Parse(File.ReadAllText(Path.Combine(tm, "phieuThu.9rp"))).RootElement;
        Assert.Equal("phieuThu", r.GetProperty("ten").GetString());
        Assert.Equal("ban-hang.json", r.GetProperty("duLieuMau").GetString());
        Assert.Equal(80.0, r.GetProperty("giay").GetProperty("rong").GetDouble());
        Assert.True(r.GetProperty("dungQr").GetBoolean());
        var bang = r.GetProperty("bang").EnumerateArray().ToList();
        Assert.Equal(new[] { "dauBaoCao", "duLieu", "cuoiBaoCao" }, bang.Select(b => b.GetProperty("loai").GetString()));
        Assert.Equal(10.0, bang[0].GetProperty("cao").GetDouble());
        var tieuDe = bang[0].GetProperty("doiTuong")[0];
        Assert.Equal("[dt_info.TenCuaHang]", tieuDe.GetProperty("noiDung").GetString());
        Assert.Equal("giua", tieuDe.GetProperty("canNgang").GetString());
        Assert.True(tieuDe.GetProperty("phongChu").GetProperty("dam").GetBoolean());
        Assert.Equal(12.0, tieuDe.GetProperty("phongChu").GetProperty("co").GetDouble());

        Assert.Equal("dataPhieu", bang[1].GetProperty("lap").GetString());
        Assert.Equal("(gt SL 0)", bang[1].GetProperty("loc").GetString());
        var dong = bang[1].GetProperty("doiTuong");
        Assert.Equal("[TenMon]", dong[0].GetProperty("noiDung").GetString());   // phần IIf bị bỏ
        Assert.Equal(0, dong[1].GetProperty("dinhDang").GetProperty("soLe").GetInt32());
        Assert.Equal(52.92, dong[1].GetProperty("x").GetDouble());

        var cuoi = bang[2].GetProperty("doiTuong");
        Assert.Equal("duong", cuoi[0].GetProperty("loai").GetString());
        Assert.Equal(0.26, cuoi[0].GetProperty("day").GetDouble());
        Assert.Equal("Tổng: [(tong dataPhieu ThanhTien)]", cuoi[1].GetProperty("noiDung").GetString());
        Assert.Equal("ma", cuoi[2].GetProperty("loai").GetString());
        Assert.Equal("qr", cuoi[2].GetProperty("kieu").GetString());
        Assert.Equal("[@qr]", cuoi[2].GetProperty("noiDung").GetString());
        Assert.Contains(kq.CanhBao, c => c.Contains("IIf"));

        // Đã có .9rp: không còn trong danh sách cần chuyển, không ghi đè trừ khi ghiDe.
        Assert.DoesNotContain(frx, MauIn.CanChuyen(tm, mt.Opt));
        File.WriteAllText(Path.Combine(tm, "phieuThu.9rp"), "cu");
        Assert.Throws<IOException>(() => MauIn.ChuyenMot(frx, tm));
        Assert.Equal("cu", File.ReadAllText(Path.Combine(tm, "phieuThu.9rp")));
        MauIn.ChuyenMot(frx, tm, ghiDe: true);
        Assert.Equal(kq.Json, File.ReadAllText(Path.Combine(tm, "phieuThu.9rp")));

        // Số thực từ 1e16 trở lên ghi dạng mũ.
        Assert.Equal("-1.5e+16", JsonPy.SoThuc(-1.5e16));
    }

    [Fact]
    public void NguCanh_DichBieuThucFrx()
    {
        var p = new PhienChuyen("<Report/>", "t", "d");
        var tong = new BangTen();
        tong.Dat("Total1", "(tong dataPhieu ThanhTien)");
        var ts = new BangTen();
        ts.Dat("PhiDV", "[dataPhieu.SL] * 1000");
        ts.Dat("Vong", "[Vong] + 1");
        ts.Dat("Xau", "Math.Abs(1)");
        var ngoai = new NguCanhFrx(p, tong, ts);
        var trong = new NguCanhFrx(p, tong, ts, "dataPhieu");

        // Số học: nhân chia trước cộng trừ, kết hợp trái, ngoặc, số âm.
        Assert.Equal("(cong a (nhan b c))", ngoai.SoHoc("[a] + [b] * [c]"));
        Assert.Equal("(tru (tru a b) c)", ngoai.SoHoc("a - b - c"));
        Assert.Equal("(chia (cong a b) 2)", ngoai.SoHoc("([a] + [b]) / 2"));
        Assert.Equal("-5", ngoai.SoHoc("-5"));

        // So sánh, && / ||, chuỗi giữ nguyên, dạng ?:
        Assert.Equal("(hoac (va (gt SL 0) (ne Ten \"x\")) (eq Loai 1))",
            trong.Logic("[dataPhieu.SL] > 0 && [dataPhieu.Ten] != \"x\" || [dataPhieu.Loai] == 1"));
        Assert.Equal("(lte a 2)", ngoai.Logic("([a] <= 2)"));
        Assert.Equal("(neu (gte SL 2) (nhan SL 2) 0)", trong.SoHoc("[dataPhieu.SL] >= 2 ? [dataPhieu.SL] * 2 : 0"));

        // Đường dẫn trong và ngoài band lặp; biến hệ thống; QR.
        Assert.Equal("TenMon", trong.GiaTri("dataPhieu.TenMon"));
        Assert.Equal("TenCuaHang", trong.GiaTri("[dt_info.TenCuaHang]"));
        Assert.Equal("khac.Cot", trong.GiaTri("khac.Cot"));
        Assert.Equal("dataPhieu.TenMon", ngoai.GiaTri("[dataPhieu.TenMon]"));
        Assert.Equal("@stt", ngoai.GiaTri("[Row#]"));
        Assert.False(p.QrTable1);
        Assert.Equal("@qr", ngoai.GiaTri("Table1.QR"));
        Assert.True(p.QrTable1);

        // Tổng và tham số có Expression được thay vào (tên không phân biệt hoa thường); tham số tự gọi mình dừng ở 0.
        Assert.Equal("(tong dataPhieu ThanhTien)", ngoai.GiaTri("[total1]"));
        Assert.Equal("(nhan SL 1000)", trong.GiaTri("[PhiDV]"));
        Assert.Equal("(cong 0 1)", ngoai.GiaTri("Vong"));
        Assert.Equal("ThamSoKhongBieuThuc", ngoai.GiaTri("ThamSoKhongBieuThuc"));

        // Không dịch được: null; tham số không dịch được giữ tên và có cảnh báo.
        Assert.Null(ngoai.GiaTri("IIf([a] > 1, 1, 2)"));
        Assert.Null(ngoai.SoHoc("[a] + Math.Round(2)"));
        Assert.Null(ngoai.Logic("[a] > 1 && Math.Abs([b])"));
        Assert.Equal("Xau", ngoai.GiaTri("Xau"));
        Assert.Contains(p.CanhBao, c => c.StartsWith("tham số Xau chưa dịch"));
    }
}
