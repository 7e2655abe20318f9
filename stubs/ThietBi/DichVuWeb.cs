// Bản thay thế dịch vụ web bên ngoài: GET /ip trả địa chỉ của người gọi (thay dịch vụ dò IP công cộng
// của IpCongKhai), GET /files/TÊN trả tệp trong một thư mục (thay nơi tải bộ cài RustDesk).
using System.Net;
using System.Text;

namespace ThietBi;

public sealed class DichVuWeb : IDisposable
{
    private readonly HttpListener _nghe = new();
    private readonly string _thuMuc;

    public int Cong { get; }

    public DichVuWeb(string thuMucTep, int cong)
    {
        _thuMuc = thuMucTep;
        Cong = cong;
        _nghe.Prefixes.Add($"http://127.0.0.1:{cong}/");
        _nghe.Start();
        _ = NhanAsync();
    }

    private async Task NhanAsync()
    {
        while (_nghe.IsListening)
        {
            HttpListenerContext c;
            try { c = await _nghe.GetContextAsync(); }
            catch { return; }
            try
            {
                var duong = c.Request.Url!.AbsolutePath;
                var tep = duong.StartsWith("/files/") ? Path.Combine(_thuMuc, Path.GetFileName(Uri.UnescapeDataString(duong[7..]))) : null;
                byte[]? ra = duong == "/ip" ? Encoding.ASCII.GetBytes(c.Request.RemoteEndPoint.Address.MapToIPv4() + "\n")
                    : tep != null && File.Exists(tep) ? File.ReadAllBytes(tep) : null;
                c.Response.StatusCode = ra is null ? 404 : 200;
                if (ra != null)
                {
                    c.Response.ContentLength64 = ra.Length;
                    await c.Response.OutputStream.WriteAsync(ra);
                }
            }
            catch { /* client đóng sớm */ }
            finally { c.Response.Close(); }
        }
    }

    public void Dispose() => _nghe.Close();
}
