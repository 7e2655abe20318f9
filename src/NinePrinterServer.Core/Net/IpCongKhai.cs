namespace NinePrinterServer.Core.Net;

/// <summary>
/// Dò IP công cộng (IPv4 ra internet của modem) theo thứ tự ưu tiên.
/// </summary>
public sealed class IpCongKhai : IDisposable
{
    private static readonly string[] MacDinh =
    {
        "https://api.ipify.org",
        "https://ifconfig.me/ip",
        "https://icanhazip.com",
        "https://checkip.amazonaws.com",
    };

    private readonly HttpClient _http;
    private readonly string[] _dichVu;
    private int _viTri;  // dịch vụ lần trước trả lời được ⇒ lần sau hỏi trước

    public IpCongKhai(IEnumerable<string>? dichVu = null, int timeoutGiay = 6)
    {
        var ds = dichVu?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        // An empty or all-blank list uses the defaults.
        _dichVu = ds is { Length: > 0 } ? ds : MacDinh;
        // Never under 2 seconds; 0 becomes 2.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(2, timeoutGiay)) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("9PrinterServer/1.0");
    }

    /// <summary>Trả IP công cộng; <c>null</c> nếu không dịch vụ nào trả lời hợp lệ.</summary>
    public async Task<string?> DoAsync(CancellationToken ct = default)
    {
        for (int i = 0; i < _dichVu.Length; i++)
        {
            // Starts at the last service that answered, so each is asked at most once per call;
            // e.g. 4 services with _viTri 2 gives 2, 3, 0, 1.
            int idx = (_viTri + i) % _dichVu.Length;
            // A timeout raises cancellation without ct set and moves on; only caller cancellation
            // returns null.
            try
            {
                var s = (await _http.GetStringAsync(_dichVu[idx], ct)).Trim();
                if (HopLe(s)) { _viTri = idx; return s; }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
            catch { /* thử dịch vụ kế */ }
        }
        return null;
    }

    private static bool HopLe(string s)
    {
        // Kiểm tra độ dài TRƯỚC khi parse
        if (s.Length <= 6 || s.Length >= 64) return false;
        if (s.Contains('<')) return false;
        return System.Net.IPAddress.TryParse(s, out _);
    }

    public void Dispose() => _http.Dispose();
}
