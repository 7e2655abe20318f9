// Bản thay thế SQL Server (TDS trên SQLite) chạy như chương trình dòng lệnh:
//   dotnet run --project stubs/SqlServer -- --port 14330 --db queue.db [--seed seed.sql]
using SqlServerGia;

string Lay(string ten, string macDinh) => Array.IndexOf(args, ten) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : macDinh;

using var may = MayChuTds.BatDau(Lay("--db", "ninepos.db"), int.Parse(Lay("--port", "14330")),
    Array.IndexOf(args, "--seed") >= 0 ? Lay("--seed", "") : null);
Console.WriteLine($"SQL Server giả đang nghe 127.0.0.1:{may.Cong}");
Console.WriteLine("Chuỗi kết nối: " + may.ChuoiKetNoi());
var xong = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; xong.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => xong.TrySetResult();
await xong.Task;
