using NinePrinterServer.Core.Models;

namespace NinePrinterServer.Core.Printing;

/// <summary>Xử lý một job: chọn mẫu, in, ghi kết quả về DB.</summary>
public sealed partial class PollingService
{
    private async Task ProcessAsync(PrintJob job, CancellationToken ct)
    {
        bool ok = false;
        try
        {
            // Job đã in nhưng lần trước chưa ghi được trạng thái → chỉ ghi lại, KHÔNG in lần hai.
            if (!_daInChuaGhi.ContainsKey(job.JobId))
            {
                var mau = MauIn.ChonMau(job.MauPhieuIn, _opt, out var ghiChu);
                if (ghiChu != null) Log?.Invoke($"Job {job.JobId}: {ghiChu}");
                await _printer9.InAsync(mau, job, ct);
                _daInChuaGhi[job.JobId] = DateTime.Now;
            }
            await GhiDaInAsync(job);
            _daInChuaGhi.TryRemove(job.JobId, out _);
            ok = true;
            Log?.Invoke($"Job {job.JobId} đã in: {job.MauPhieuIn} → {job.MayIn} ({job.SoBan} bản).");
        }
        catch (ThieuMau9Report tm)
        {
            ThieuMau?.Invoke(tm.Message);
            await GhiLoiAsync(job, JobStatus.Failed, Trunc(tm.Message));
            Log?.Invoke($"Job {job.JobId} lỗi: {tm.Message}");
        }
        catch (Exception ex) when (_daInChuaGhi.ContainsKey(job.JobId))
        {
            ok = true;
            Log?.Invoke($"Job {job.JobId} đã in nhưng chưa ghi được trạng thái ({ex.Message}) — sẽ ghi khi job quay lại, không in lần hai.");
        }
        catch (Exception ex)
        {
            var tep = GhiFileLoi(job, ex);
            var het = job.Attempts >= _opt.MaxAttempts;
            await GhiLoiAsync(job, het ? JobStatus.Failed : JobStatus.Queued, Trunc(MoTaLoi(ex)));
            Log?.Invoke($"Job {job.JobId} lỗi (lần {job.Attempts}/{_opt.MaxAttempts}" +
                        $"{(het ? ", bỏ" : ", in lại sau")}): {ex.Message}" + (tep != null ? " — chi tiết: " + tep : ""));
        }
        JobDone?.Invoke(job, ok);
    }

    /// <summary>'failed' kèm lỗi, hoặc trả job về hàng đợi; DB lỗi thì chỉ ghi log.</summary>
    private async Task GhiLoiAsync(PrintJob job, string trangThai, string? loi)
    {
        try
        {
            if (trangThai == JobStatus.Queued) await _repo.RequeueAsync(job.JobId);
            else await _repo.AckAsync(job.JobId, trangThai, loi);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Job {job.JobId}: không ghi được trạng thái {trangThai}: {ex.Message}");
        }
    }
}
