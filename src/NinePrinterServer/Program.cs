using System.Runtime.InteropServices;
using NinePrinterServer.Core.Net;
using NinePrinterServer.Core.Options;
using NinePrinterServer.Core.Printing;

// 9PrinterServer: đọc agent.json, giải chuỗi kết nối, chép mẫu gốc, chạy hàng đợi in và theo dõi IP quán tới khi Ctrl+C.
static void Ghi(string s) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s}");

var duongDan = ConfigStore.ResolvePath(args);
var opt = ConfigStore.Load(duongDan);
Ghi("Cấu hình: " + Path.GetFullPath(duongDan));
if (ConfigStore.DaChuyenTu != null) Ghi("Đã chuyển cấu hình từ " + ConfigStore.DaChuyenTu);
if (ConfigStore.LoiDocGanNhat != null) Ghi(ConfigStore.LoiDocGanNhat);

var ketNoi = ConfigStore.ResolveConn(duongDan, opt);
if (ketNoi.Loi != null || ketNoi.Conn.Length == 0)
{
    Ghi(ketNoi.Loi ?? "Chưa có chuỗi kết nối (ConnProtected hoặc ConnEnc) trong " + duongDan + ".");
    return 1;
}

var soChep = MauIn.ChepMauGoc(opt.TemplateDirThucTe, out var soCapNhat, opt);
Ghi($"Mẫu gốc → {opt.TemplateDirThucTe}: chép {soChep} tệp, cập nhật {soCapNhat} tệp.");

var polling = new PollingService(opt, ketNoi.Conn);
polling.Log += Ghi;
polling.JobDone += (job, ok) => Ghi($"Job {job.JobId} {(ok ? "đã in" : "không in được")}.");
polling.ThieuMau += Ghi;
polling.DoiChuQuyen += (laChinh, moTa) => Ghi((laChinh ? "Máy chính. " : "Không phải máy chính. ") + moTa);
using var ipQuan = new IpQuanService(opt, ketNoi.Conn);
ipQuan.Log += Ghi;
ipQuan.DaCapNhat += () => Ghi("Đã cập nhật IP quán.");

polling.Start();
ipQuan.Start();
var dung = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; dung.TrySetResult(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; dung.TrySetResult(); });
await dung.Task;
polling.Stop();
ipQuan.Stop();
return 0;
