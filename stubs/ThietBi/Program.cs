// Bản thay thế thiết bị chạy như chương trình dòng lệnh:
//   dotnet run --project stubs/ThietBi -- --printer-port 9100 --out in-ra --http-port 8099 --files tep
using ThietBi;

string Lay(string ten, string macDinh) => Array.IndexOf(args, ten) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : macDinh;

using var mayIn = new MayInMang(Lay("--out", "in-ra"), int.Parse(Lay("--printer-port", "9100")));
using var web = new DichVuWeb(Lay("--files", "tep"), int.Parse(Lay("--http-port", "8099")));
mayIn.DaNhan += tep => Console.WriteLine("Máy in nhận: " + tep);
Console.WriteLine($"Máy in mạng giả: 127.0.0.1:{mayIn.Cong} → {Path.GetFullPath(Lay("--out", "in-ra"))}");
Console.WriteLine($"Dịch vụ web giả: http://127.0.0.1:{web.Cong}/ip, /files/ ← {Path.GetFullPath(Lay("--files", "tep"))}");
var xong = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; xong.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => xong.TrySetResult();
await xong.Task;
