/*
 * Runs a background loop that polls the database for queued print jobs and handles them one at a
 * time. Start launches LoopAsync on the thread pool. The loop first registers the machine code and
 * reclaims stuck jobs. Each pass then rechecks the machine's role at most every 30 seconds and
 * dequeues one job filtered by agent, optional store and machine code. It hands that job to
 * ProcessAsync or waits PollingMs. Log and DoiChuQuyen are raised from the loop, not from the
 * caller's thread, and Stop only cancels the token.
 */
using System.Collections.Concurrent;
using Dapper;
using Microsoft.Data.SqlClient;
using NinePrinterServer.Core.Data;
using NinePrinterServer.Core.Models;
using NinePrinterServer.Core.Options;

namespace NinePrinterServer.Core.Printing;

/// <summary>
/// Vòng polling: cứ PollingMs lấy 1 job 'queued', in, gửi kết quả về DB.
/// </summary>
public sealed partial class PollingService
{
    private readonly AgentOptions _opt;
    private readonly string _cs;
    private readonly PrintJobRepository _repo;
    private readonly PrintServerRepository _dangKy;
    private readonly NorneTraPrinter _printer9 = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Time of the last "waiting for jobs" message; MinValue makes the first idle pass log
    /// immediately.
    /// </summary>
    private DateTime _lanLogCho = DateTime.MinValue;
    /// <summary>
    /// Consecutive dequeue failures; with _batDauLoi (first failure time) and _lanBaoLoi (last
    /// report time) it throttles SQL-outage messages.
    /// </summary>
    private int _soLanLoiLienTiep;
    private DateTime _batDauLoi = DateTime.MinValue;
    private DateTime _lanBaoLoi = DateTime.MinValue;
    /// <summary>
    /// Last role check time; MinValue forces a check on the next pass, which is what KiemTraLaiNgay
    /// relies on.
    /// </summary>
    private DateTime _lanKiemTraMa = DateTime.MinValue;
    /// <summary>
    /// Ensures the missing-procedure warning in KiemTraMaMayAsync is logged only once per instance.
    /// </summary>
    private bool _daBaoThieuSpMaMay;

    /// <summary>Máy này có phải 9PrinterServer CHÍNH.</summary>
    public bool LaMayInChinh { get; private set; } = true;

    public event Action<string>? Log;
    public event Action<PrintJob, bool /*ok*/>? JobDone;

    /// <summary>Báo mẫu in còn thiếu.</summary>
    public event Action<string>? ThieuMau;

    /// <summary>Đổi quyền: true = máy này là chính (bắt đầu lấy job), false = ngược lại.</summary>
    public event Action<bool, string>? DoiChuQuyen;

    public PollingService(AgentOptions opt, string connectionString)
    {
        _opt = opt;
        _cs = connectionString;
        _repo = new PrintJobRepository(_cs);
        _dangKy = new PrintServerRepository(_cs, 8);
    }

    /// <summary>
    /// Stays true after Stop until the loop actually exits, so a Start right after Stop returns
    /// without launching a second loop.
    /// </summary>
    public bool Running => _loop is { IsCompleted: false };

    /// <summary>Kiểm tra lại mã máy ở vòng lặp tiếp theo, không chờ 30 giây.</summary>
    public void KiemTraLaiNgay() => _lanKiemTraMa = DateTime.MinValue;

    public void Start()
    {
        if (Running) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
        Log?.Invoke($"Bắt đầu polling mỗi {_opt.PollingMs}ms (Agent={_opt.AgentId}" +
                    $"{(_opt.LocTheoStoreID ? ", Store=" + _opt.StoreId : "")}).");
    }

    public void Stop()
    {
        // Exceptions from Cancel are swallowed so Stop never throws; the loop ends at its next
        // cancellation check or cancelled delay.
        try { _cts?.Cancel(); } catch { }
        Log?.Invoke("Đã dừng polling.");
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Registration and stuck-job reclaim run once per Start, before any job is dequeued.
        await DangKyMaMayAsync(ct);
        await ThuHoiJobKetAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            await KiemTraMaMayAsync(ct);

            PrintJob? job = null;
            try
            {
                // The store filter is sent only when LocTheoStoreID is set, and a blank MaMay
                // becomes null.
                job = await _repo.DequeueAsync(
                    _opt.AgentId,
                    _opt.LocTheoStoreID ? _opt.StoreId : null,
                    string.IsNullOrWhiteSpace(_opt.MaMay) ? null : _opt.MaMay,
                    ct);
            }
            catch (Exception ex)
            {
                // Mất kết nối SQL: BÁO lần đầu (và thông báo khi nối lại được).
                // Sau đó nhắc lại mỗi 2 phút — không in mỗi chu kỳ polling.
                _soLanLoiLienTiep++;
                // First failure stamps the start time and logs at once; later failures log only
                // when two minutes have passed since the last report, e.g. failing since 10:00
                // gives reports at 10:00, about 10:02, about 10:04.
                if (_soLanLoiLienTiep == 1)
                {
                    _batDauLoi = DateTime.Now;
                    _lanBaoLoi = DateTime.Now;
                    Log?.Invoke("Mất kết nối tới SQL: " + ex.Message + " — tự thử lại, không cần thao tác.");
                }
                else if (DateTime.Now - _lanBaoLoi >= TimeSpan.FromMinutes(2))
                {
                    _lanBaoLoi = DateTime.Now;
                    Log?.Invoke($"Vẫn mất kết nối SQL — đã {(int)(DateTime.Now - _batDauLoi).TotalMinutes} phút.");
                }

                await Delay(_opt.PollingMs, ct);
                continue;
            }

            // Runs on the first successful dequeue after failures, even when no job came back, and
            // resets the counter so the next outage is reported afresh.
            if (_soLanLoiLienTiep > 0)
            {
                Log?.Invoke($"Đã kết nối lại SQL sau {(DateTime.Now - _batDauLoi).TotalMinutes:0.#} phút.");
                _soLanLoiLienTiep = 0;
            }

            // No delay follows a processed job, so consecutive queued jobs are pulled back to
            // back; only an empty queue waits PollingMs.
            if (job is null)
            {
                // Báo mỗi 5 phút khi không có job — giúp nhận ra Web Sale gửi sang AgentID khác.
                if ((DateTime.Now - _lanLogCho).TotalMinutes >= 5)
                {
                    _lanLogCho = DateTime.Now;
                    Log?.Invoke("Đang chờ job — không có job nào 'queued' cho AgentID = \"" + _opt.AgentId +
                                "\". Nếu Web Sale đã bấm in, mở \"Hàng đợi in...\" xem AgentID của job có khớp không.");
                }
                await Delay(_opt.PollingMs, ct);
            }
            else
            {
                // Resetting here makes the idle message appear only after five minutes without any
                // job.
                _lanLogCho = DateTime.Now;
                await ProcessAsync(job, ct);
            }
        }
    }

    /// <summary>Đăng ký mã máy — máy chính mới lấy job.</summary>
    private async Task DangKyMaMayAsync(CancellationToken ct)
    {
        // Without a machine code, registration is skipped and LaMayInChinh keeps its initial true.
        if (string.IsNullOrWhiteSpace(_opt.MaMay)) return;
        try
        {
            // Registers without claiming the main role; the returned state decides whether this
            // machine is main.
            var tt = await _dangKy.DangKyAsync(
                _opt.MaMay, _opt.AgentId, _opt.StoreId, datLamChinh: false, ghiChu: null, ct: ct);
            if (tt != null)
            {
                LaMayInChinh = tt.LaChinh;
                Log?.Invoke(tt.LaChinh
                    ? $"Mã máy {_opt.MaMay} — máy này là 9PrinterServer CHÍNH."
                    : $"Mã máy {_opt.MaMay} — KHÔNG phải máy chính. Máy chính: {tt.MayChinh ?? "(không rõ)"}. Vào Cấu hình để đổi.");
                DoiChuQuyen?.Invoke(tt.LaChinh, tt.LaChinh ? "" : "Máy chính: " + tt.MayChinh);
                // Stamping the check time delays the first periodic role check by 30 seconds.
                _lanKiemTraMa = DateTime.Now;
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke("Không đăng ký được mã máy: " + ex.Message);
        }
    }

    private async Task KiemTraMaMayAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_opt.MaMay)) return;
        // Throttles role lookups to one per 30 seconds; the time is stamped before the call, so a
        // failed lookup is also retried only after 30 seconds.
        if (DateTime.Now - _lanKiemTraMa < TimeSpan.FromSeconds(30)) return;
        _lanKiemTraMa = DateTime.Now;

        TrangThaiMaMay? tt;
        // Lookup errors are ignored silently and the current role is kept.
        try { tt = await _dangKy.KiemTraAsync(_opt.MaMay, _opt.AgentId, ct); }
        catch { return; }

        if (tt == null)
        {
            // DB chưa có SP kiểm tra: không rõ vai trò — giữ nguyên trạng thái cũ.
            if (!_daBaoThieuSpMaMay)
            {
                _daBaoThieuSpMaMay = true;
                Log?.Invoke("DB chưa có SP ninepos_web_PrintServer_KiemTra — bỏ qua kiểm tra mã máy. Chạy sql/ninepos_web_PrintServer_MaMay.sql để tránh hai máy cùng lấy job.");
            }
            return;
        }

        // The role change is logged and DoiChuQuyen is raised only when the reported role differs
        // from the stored one.
        if (tt.LaChinh == LaMayInChinh) return;
        LaMayInChinh = tt.LaChinh;

        var moTa = tt.LaChinh
            ? $"Máy này là 9PrinterServer CHÍNH (mã {_opt.MaMay})."
            : $"Máy này KHÔNG phải 9PrinterServer chính. Máy chính hiện tại: {tt.MayChinh ?? "(không rõ)"} (mã {tt.MaMayChinh ?? "?"}).";
        Log?.Invoke(tt.LaChinh
            ? "ĐÃ NHẬN vai trò 9PrinterServer chính — bắt đầu lấy job."
            : "TẠM DỪNG lấy job — " + moTa + " Nếu máy kia không còn ở quán, vào Cấu hình bấm \"Đặt máy này làm 9PrinterServer chính\".");
        DoiChuQuyen?.Invoke(tt.LaChinh, moTa);
    }

    private async Task ThuHoiJobKetAsync(CancellationToken ct)
    {
        // A zero or negative ThuHoiJobKetPhut disables reclaiming.
        if (_opt.ThuHoiJobKetPhut <= 0) return;
        try
        {
            var n = await _repo.ReclaimAsync(_opt.AgentId, _opt.ThuHoiJobKetPhut, _opt.MaxAttempts, ct);
            // The repository returns a negative count when the reclaim procedure is missing, zero
            // when nothing was stuck.
            if (n < 0)
                Log?.Invoke("Bỏ qua thu hồi job kẹt: DB chưa có SP ninepos_web_PrintJob_Reclaim (chạy Patch_PrintJob.sql VÁ 2).");
            else if (n > 0)
                Log?.Invoke($"Đã thu hồi {n} job kẹt ở trạng thái printing.");
        }
        catch (Exception ex)
        {
            Log?.Invoke("Lỗi thu hồi job kẹt: " + ex.Message);
        }
    }

    // Ack "printed" là BẮT BUỘC: nếu để rơi, job có thể bị lấy lại và in 2 lần.
    // Thử lại vài lần để vượt qua nhiễu mạng ngắn hạn.
    private async Task GhiDaInAsync(PrintJob job)
    {
        // Up to four attempts, waiting 1500, 3000 and 4500 ms after the first three failures; on
        // the fourth the filter is false and the exception propagates to the caller.
        var lan = 1;
        while (true)
        {
            try
            {
                // No cancellation token is passed, so Stop does not cut the retries short.
                await _repo.AckAsync(job.JobId, "printed", null);
                return;
            }
            catch (Exception ex) when (lan < 4)
            {
                Log?.Invoke($"Job {job.JobId} đã in, ghi trạng thái lỗi (lần {lan}): {ex.Message} — thử lại");
                await Task.Delay(1500 * lan);
            }
            lan++;
        }
    }

    /// <summary>
    /// Caps text at 3900 characters; null and shorter strings pass through unchanged.
    /// </summary>
    private static string? Trunc(string? s) => s is { Length: > 3900 } ? s[..3900] : s;

    private static string MoTaLoi(Exception ex)
    {
        var msg = ex.GetType().Name + ": " + ex.Message;
        // Appends every inner exception, e.g. "SqlException: a  <-- Win32Exception: b".
        for (var i = ex.InnerException; i != null; i = i.InnerException)
            msg += "  <-- " + i.GetType().Name + ": " + i.Message;
        return msg;
    }

    /// <summary>Ghi stacktrace + context job ra file .txt, trả về đường dẫn (hoặc null nếu không ghi được).</summary>
    private string? GhiFileLoi(PrintJob job, Exception ex)
    {
        try
        {
            // Files go to an "errors" subfolder of PngLogDir, or of the temp folder when PngLogDir
            // is blank.
            var thuMuc = Path.Combine(
                string.IsNullOrWhiteSpace(_opt.PngLogDir) ? Path.GetTempPath() : _opt.PngLogDir!,
                "errors");
            Directory.CreateDirectory(thuMuc);
            // Names are per job and per second, so two failures of the same job within one second
            // write to the same file.
            var file = Path.Combine(thuMuc,
                $"job-{job.JobId}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Thời điểm : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"JobID     : {job.JobId}   Loại: {job.Loai}   Lần thử: {job.Attempts}");
            sb.AppendLine($"Agent     : {job.AgentId}   Store: {job.StoreId}");
            sb.AppendLine($"Máy in    : {job.MayIn}");
            sb.AppendLine($"Mẫu in    : {job.MauPhieuIn}");
            sb.AppendLine($"Thư mục   : {_opt.TemplateDirThucTe}");
            sb.AppendLine($"QrField   : {job.QrField}");
            sb.AppendLine();
            sb.AppendLine("--- EXCEPTION ---");
            sb.AppendLine(ex.ToString());
            sb.AppendLine();
            sb.AppendLine("--- NoiDung (JSON) ---");
            sb.AppendLine(job.NoiDung);

            // Written as UTF-8 with a byte-order mark; any failure while building or writing makes
            // the method return null.
            File.WriteAllText(file, sb.ToString(), new System.Text.UTF8Encoding(true));
            return file;
        }
        catch
        {
            return null;
        }
    }

    private static async Task Delay(int ms, CancellationToken ct)
    {
        // Cancellation is swallowed so the loop exits through its own condition check instead of
        // an exception.
        try { await Task.Delay(ms, ct); } catch (TaskCanceledException) { }
    }

    // Bộ nhớ ngắn hạn các JobID VỪA IN XONG nhưng chưa kịp ghi trạng thái vào DB.
    private static readonly ConcurrentDictionary<long, DateTime> _daInChuaGhi = new();
}
