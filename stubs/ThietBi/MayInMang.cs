// Bản thay thế máy in mạng (cổng RAW TCP, như 9100): mỗi kết nối lưu thành một tệp .bin trong thư mục,
// và ảnh raster ESC/POS (GS v 0) trong đó được giải ra tệp .png bên cạnh. Không phải máy in thật.
using System.Net;
using System.Net.Sockets;
using SkiaSharp;

namespace ThietBi;

public sealed class MayInMang : IDisposable
{
    private readonly TcpListener _nghe;
    private readonly string _thuMuc;
    private int _dem;

    public int Cong { get; }

    /// <summary>Tệp .bin vừa nhận xong (đường dẫn).</summary>
    public event Action<string>? DaNhan;

    public MayInMang(string thuMuc, int cong = 0)
    {
        _thuMuc = thuMuc;
        Directory.CreateDirectory(thuMuc);
        _nghe = new TcpListener(IPAddress.Loopback, cong);
        _nghe.Start();
        Cong = ((IPEndPoint)_nghe.LocalEndpoint).Port;
        _ = NhanAsync();
    }

    private async Task NhanAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _nghe.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (tcp)
                {
                    var ms = new MemoryStream();
                    try { await tcp.GetStream().CopyToAsync(ms); } catch (IOException) { }
                    var tep = Path.Combine(_thuMuc, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _dem):D4}.bin");
                    File.WriteAllBytes(tep, ms.ToArray());
                    GiaiRaster(ms.ToArray(), Path.ChangeExtension(tep, ".png"));
                    DaNhan?.Invoke(tep);
                }
            });
        }
    }

    /// <summary>Ghép các dải GS v 0 (1D 76 30 m xL xH yL yH + dữ liệu) thành ảnh đen trắng; không có dải nào thì không ghi.</summary>
    public static void GiaiRaster(byte[] b, string tepPng)
    {
        var dai = new List<(int rongByte, int cao, int vt)>();
        for (int i = 0; i + 8 <= b.Length; i++)
            if (b[i] == 0x1D && b[i + 1] == 0x76 && b[i + 2] == 0x30)
            {
                int rb = b[i + 4] | b[i + 5] << 8, cao = b[i + 6] | b[i + 7] << 8;
                if (i + 8 + rb * cao > b.Length) break;
                dai.Add((rb, cao, i + 8));
                i += 7 + rb * cao;
            }
        if (dai.Count == 0) return;
        using var anh = new SKBitmap(dai.Max(d => d.rongByte) * 8, dai.Sum(d => d.cao));
        anh.Erase(SKColors.White);
        int y0 = 0;
        foreach (var (rb, cao, vt) in dai)
        {
            for (int y = 0; y < cao; y++)
                for (int x = 0; x < rb * 8; x++)
                    if ((b[vt + y * rb + x / 8] & (0x80 >> (x % 8))) != 0) anh.SetPixel(x, y0 + y, SKColors.Black);
            y0 += cao;
        }
        using var f = File.Create(tepPng);
        anh.Encode(f, SKEncodedImageFormat.Png, 100);
    }

    public void Dispose() => _nghe.Stop();
}
