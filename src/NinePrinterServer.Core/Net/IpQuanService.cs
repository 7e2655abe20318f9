using Microsoft.Win32;
using System.Net.NetworkInformation;
using NinePrinterServer.Core.Data;
using NinePrinterServer.Core.Options;

namespace NinePrinterServer.Core.Net;

/// <summary>
/// Theo dõi IP quán và cập nhật qua SP <c>zalbero_web_IPQuan_TuCapNhat</c>.
/// </summary>
public sealed class IpQuanService : IDisposable
{
    private readonly AgentOptions _opt;
    private readonly IpQuanRepository _repo;
    private readonly IpCongKhai _doIp;
    private bool _sqlKhongDungDuoc;
    private CancellationTokenSource? _cts;
    private Task? _vong;
    private string? _ipLanTruoc;
    private volatile bool _mangVuaDoi;

    // Đếm số lần thất bại liên tiếp và mốc báo mất kết nối
    private int _soLanThatBai;
    private DateTime _batDauMatKetNoi = DateTime.MinValue, _lanBaoMatKetNoi = DateTime.MinValue;
    private Timer? _watchdog;
    private readonly object _khoaCanh = new();   // chó gác và Stop không chạy đan xen
    public event Action<string>? Log;
    public event Action? DaCapNhat;

    /// <summary>Lần cuối gọi SP (cập nhật thật) — làm tươi mỗi <c>IpLamTuoiGio</c></summary>
    private DateTime _lanGoiSql = DateTime.MinValue;
    private DateTime _nhipCuoi = DateTime.Now;
    private bool _daBaoThieuSP, _daBaoThieuQuyen, _daBaoTuChoi, _daBaoChuaKhaiLogin;

    public IpQuanService(AgentOptions opt, string connectionString)
    {
        _opt = opt;
        _repo = new IpQuanRepository(connectionString, opt.IpConnectTimeoutGiay);
        _doIp = new IpCongKhai(opt.IpDichVuDo, opt.IpTimeoutGiay);
    }

    public bool DangChay => _vong is { IsCompleted: false };

    /// <summary>
    /// Chu kỳ dò khi rảnh. Ưu tiên phút (<c>IpKiemTraPhut</c>);
    /// <c>IpKiemTraGiay</c> chỉ còn làm dự phòng cho file agent.json cũ.
    /// </summary>
    private int ChuKyGiay => _opt.IpKiemTraPhut > 0
        ? _opt.IpKiemTraPhut * 60
        : Math.Max(10, _opt.IpKiemTraGiay);

    /// <summary>
    /// Thời gian chờ tới lần dò kế: bình thường theo chu kỳ; sau thất bại thì thử lại sớm hơn.
    /// </summary>
    private int GiayChoKeTiep => _soLanThatBai switch
    {
        0    => ChuKyGiay,   // bình thường
        1    => 5,           // vừa thất bại ⇒ thử lại sớm
        2    => 10,
        _    => Math.Min(15, ChuKyGiay),  // tối đa 15s, KHÔNG BAO GIỜ quá chu kỳ
    };

    public void Start()
    {
        if (DangChay) return;
        if (!_opt.CapNhatIpQuan)
        {
            Log?.Invoke("Theo dõi IP quán đang TẮT (CapNhatIpQuan = false trong agent.json).");
            return;
        }

        _cts = new CancellationTokenSource();
        NetworkChange.NetworkAddressChanged   += MangDoi;
        NetworkChange.NetworkAvailabilityChanged += MangKhaDung;
        SystemEvents.PowerModeChanged += MayThucDay;
        _vong = Task.Run(() => VongLapAsync(_cts.Token));

        if (_opt.IpWatchdogGiay > 0)
        {
            var khe = TimeSpan.FromSeconds(Math.Max(30, _opt.IpWatchdogGiay / 2));
            _watchdog = new Timer(_ => CanhChung(), null, khe, khe);
        }
        Log?.Invoke($"Theo dõi IP quán: dò mỗi {ChuKyGiay}s " +
                    $"({(_opt.IpDoQuaSql ? "qua SQL" : "qua HTTP")}), " +
                    $"gọi SP khi IP đổi hoặc mỗi {_opt.IpLamTuoiGio} giờ. " +
                    $"Độ trễ tối đa khi đổi IP ≈ {ChuKyGiay + 60}s (đã tính 60s web nhớ danh sách).");
    }

    /// <summary>
    /// Chó gác vòng lặp: dựng lại toàn bộ nếu vòng lặp đã dừng hoặc không có nhịp
    /// quá <c>IpWatchdogGiay</c> giây.
    /// </summary>
    private void CanhChung()
    {
        try
        {
            lock (_khoaCanh)
            {
                if (_cts == null || _cts.IsCancellationRequested) return;
                var daDung = _vong?.IsCompleted ?? true;
                var matNhip = (DateTime.Now - _nhipCuoi).TotalSeconds > _opt.IpWatchdogGiay;
                if (!daDung && !matNhip) return;

                Log?.Invoke(daDung
                    ? "Vòng theo dõi IP đã dừng bất thường — đang dựng lại."
                    : $"Vòng theo dõi IP không có nhịp quá {_opt.IpWatchdogGiay}s — đang dựng lại.");
                var ctsCu = _cts;
                _cts = new CancellationTokenSource();
                _nhipCuoi = DateTime.Now;
                _soLanThatBai = 0;
                _vong = Task.Run(() => VongLapAsync(_cts.Token));
                try { ctsCu.Cancel(); ctsCu.Dispose(); } catch { }
            }
        }
        catch { /* đã là phòng hờ — tự nó không được phép mang tiếng lỗi */ }
    }

    public void Stop()
    {
        try { _watchdog?.Dispose(); } catch { }
        _watchdog = null;
        NetworkChange.NetworkAddressChanged   -= MangDoi;
        NetworkChange.NetworkAvailabilityChanged -= MangKhaDung;
        try { SystemEvents.PowerModeChanged -= MayThucDay; } catch { }
        lock (_khoaCanh) { try { _cts?.Cancel(); } catch { } }
        // KHÔNG Dispose ở đây — VongLapAsync có thể còn dùng
    }

    /// <summary>
    /// Kiểm tra/cập nhật IP quán <b>ngay</b>, không chờ chu kỳ dò.
    /// </summary>
    public async Task<string> KiemTraNgayAsync(CancellationToken ct = default)
    {
        if (!_opt.CapNhatIpQuan) return "Theo dõi IP quán đang TẮT (CapNhatIpQuan = false).";

        var ip = await DoIpAsync(ct);
        var kq = await _repo.CapNhatAsync(_opt.StoreId, "PrintServer", _opt.IpGiuGio, ct);
        if (kq == null) return "DB chưa có SP zalbero_web_IPQuan_TuCapNhat — chạy sql/zalbero_web_IPQuan_TuCapNhat.sql trên DB này.";
        _lanGoiSql = DateTime.Now;
        if (ip != null) _ipLanTruoc = ip;
        DaCapNhat?.Invoke();

        if (kq.ThanhCong)
            return $"IP quán: {kq.IP}   |   IP_QUAN hiện tại: {kq.DanhSach}";
        return $"KHÔNG cập nhật được ({kq.KetQua}): {kq.MoTa}" +
               (kq.IP != null ? $"  [IP thấy được: {kq.IP}]" : "");
    }

    private async Task<string?> DoIpAsync(CancellationToken ct)
    {
        if (_opt.IpDoQuaSql && !_sqlKhongDungDuoc)
        {
            var ip = await _repo.DocIpKetNoiAsync(ct);
            if (ip != null && !LaNoiBo(ip)) return ip;
            _sqlKhongDungDuoc = true;
            Log?.Invoke(ip == null
                ? "Dò IP qua SQL không được (thiếu quyền VIEW SERVER STATE) — chuyển sang dò qua HTTP."
                : $"Dò IP qua SQL ra địa chỉ nội bộ ({ip}) — SQL cùng LAN, chuyển sang dò qua HTTP.");
        }
        // Dự phòng: dò qua dịch vụ HTTP
        return await _doIp.DoAsync(ct);
    }

    /// <summary>
    /// IP nội bộ/LAN <b>tuyệt đối</b> không được coi là IP quán.
    /// </summary>
    private static bool LaNoiBo(string ip)
    {
        if (ip.StartsWith("::ffff:", StringComparison.Ordinal)) ip = ip[7..];
        if (ip == "::1" || ip.StartsWith("127.", StringComparison.Ordinal)
            || ip.StartsWith("192.168.", StringComparison.Ordinal)
            || ip.StartsWith("10.", StringComparison.Ordinal)) return true;
        if (ip.StartsWith("172.", StringComparison.Ordinal))
        {
            var p = ip.Split('.');
            if (p.Length > 1 && int.TryParse(p[1], out var a) && a is >= 16 and <= 31) return true;
        }
        return false;
    }

    private void MayThucDay(object s, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume) return;
        _mangVuaDoi = true;
        _repo.XoaPool();
        Log?.Invoke("Máy vừa thức dậy — kiểm tra lại IP quán.");
    }

    private void MangDoi(object? s, EventArgs e)
    {
        _mangVuaDoi = true;
        _repo.XoaPool();                       // connection pool giữ kết nối chết cũ
        Log?.Invoke("Phát hiện thay đổi mạng — xoá connection pool và kiểm tra lại IP quán.");
    }

    private void MangKhaDung(object? s, NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable) return;
        _mangVuaDoi = true;
        _repo.XoaPool();
        Log?.Invoke("Mạng đã có lại — xoá connection pool và kiểm tra lại IP quán.");
    }

    private async Task VongLapAsync(CancellationToken ct)
    {
        await KiemTraAsync(batBuoc: true, ct);

        while (!ct.IsCancellationRequested)
        {
            int soLat = Math.Max(1, GiayChoKeTiep / 5);
            for (int i = 0; i < soLat && !ct.IsCancellationRequested; i++)
            {
                await Delay(TimeSpan.FromSeconds(5), ct);
                _nhipCuoi = DateTime.Now;    // báo còn sống — cho chó gác
                if (_mangVuaDoi)
                {
                    _mangVuaDoi = false;
                    await Delay(TimeSpan.FromSeconds(15), ct);
                    await KiemTraAsync(batBuoc: true, ct);
                    break;
                }
            }
            if (!ct.IsCancellationRequested) await KiemTraAsync(false, ct);
        }
    }

    private async Task KiemTraAsync(bool batBuoc, CancellationToken ctNgoai)
    {
        _nhipCuoi = DateTime.Now;    // báo còn sống — cho chó gác
        using var hanGio = CancellationTokenSource.CreateLinkedTokenSource(ctNgoai);
        hanGio.CancelAfter(TimeSpan.FromSeconds(Math.Max(3, _opt.IpTimeoutMoiLanGiay)));
        var ct = hanGio.Token;
        try
        {
            // Dò IP
            var ip = await DoIpAsync(ct);
            ct.ThrowIfCancellationRequested();   // hết hạn giờ mỗi lần ⇒ tính là một lần thất bại

            bool quaHanLamTuoi = DateTime.Now - _lanGoiSql >= TimeSpan.FromHours(Math.Max(1, _opt.IpLamTuoiGio));
            bool ipDoi = ip != null && !string.Equals(ip, _ipLanTruoc, StringComparison.Ordinal);
            bool khongDoDuoc = ip == null;    // không dò được IP công cộng

            if (!batBuoc && !ipDoi && !quaHanLamTuoi && !khongDoDuoc) return;

            var lyDo = batBuoc ? "khởi động/đổi mạng"
                     : ipDoi   ? $"IP đổi {_ipLanTruoc ?? "?"} → {ip}"
                     : khongDoDuoc ? "không dò được IP công cộng, gọi theo chu kỳ"
                     : "làm tươi định kỳ";

            // Gọi SP cập nhật IP quán
            var kq = await _repo.CapNhatAsync(_opt.StoreId, "PrintServer", _opt.IpGiuGio, ct);
            if (kq == null)
            {
                _soLanThatBai = 0;
                if (!_daBaoThieuSP)
                {
                    _daBaoThieuSP = true;
                    Log?.Invoke("Bỏ qua cập nhật IP quán: DB chưa có SP zalbero_web_IPQuan_TuCapNhat (chạy sql/zalbero_web_IPQuan_TuCapNhat.sql).");
                }
                return;
            }

            _lanGoiSql = DateTime.Now;
            if (ip != null) _ipLanTruoc = ip;
            DaCapNhat?.Invoke();

            if (_soLanThatBai > 0)
            {
                var phut = (DateTime.Now - _batDauMatKetNoi).TotalMinutes;
                Log?.Invoke($"Đã có mạng trở lại sau {phut:0.#} phút ({_soLanThatBai} lần thử).");
                _soLanThatBai = 0;
                _lanBaoMatKetNoi = DateTime.MinValue;
            }

            if (kq.ThanhCong)
            {
                Log?.Invoke($"IP quán cập nhật ({lyDo}): {kq.IP}  |  danh sách: {kq.DanhSach}");
                if (kq.CoCanhBao && !_daBaoChuaKhaiLogin)
                {
                    // Nhắc một lần
                    _daBaoChuaKhaiLogin = true;
                    Log?.Invoke($"⚠ {kq.MoTa}");
                }
            }
            else if (kq.BoQuaViNoiBo)
            {
                if (!_daBaoThieuQuyen)
                {
                    _daBaoThieuQuyen = true;
                    Log?.Invoke($"IP quán KHÔNG cập nhật được: {kq.MoTa} (IP thấy được: {kq.IP}). " +
                                "SQL Server cùng mạng LAN với máy này nên không dùng làm IP quán.");
                }
            }
            else if (kq.BiTuChoi)
            {
                if (!_daBaoTuChoi)
                {
                    _daBaoTuChoi = true;
                    Log?.Invoke($"IP quán BỊ TỪ CHỐI: {kq.MoTa}. Khai login này vào bảng " +
                                "zalbero_web_IPQuan_LoginChoPhep (xem cuối file sql/zalbero_web_IPQuan_TuCapNhat.sql).");
                }
            }
            else
            {
                if (!_daBaoThieuQuyen)
                {
                    _daBaoThieuQuyen = true;
                    Log?.Invoke($"IP quán KHÔNG cập nhật được: {kq.MoTa}. " +
                                "Cấp quyền: GRANT VIEW SERVER STATE TO [tài_khoản_sql];");
                }
            }
        }
        catch (OperationCanceledException) when (ctNgoai.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            GhiNhanThatBai($"quá {_opt.IpTimeoutMoiLanGiay}s không phản hồi");
        }
        catch (Exception ex)
        {
            GhiNhanThatBai(ex.Message);
        }
        finally
        {
            _nhipCuoi = DateTime.Now;
        }
    }

    /// <summary>
    /// Ghi nhận một lần thất bại: báo ở lần đầu, sau đó nhắc lại mỗi 2 phút;
    /// vòng lặp vẫn tiếp tục thử lại cho tới khi có mạng.
    /// </summary>
    private void GhiNhanThatBai(string lyDo)
    {
        _soLanThatBai++;

        if (_soLanThatBai == 1)
        {
            _batDauMatKetNoi = DateTime.Now;
            Log?.Invoke($"Mất kết nối khi cập nhật IP quán ({lyDo}) — " +
                        $"tự thử lại mỗi {GiayChoKeTiep}s cho tới khi có mạng.");
            return;
        }

        // Báo lại ở MỐC 2 PHÚT THEO ĐỒNG HỒ, không tính theo số lần
        if (DateTime.Now - _lanBaoMatKetNoi >= TimeSpan.FromMinutes(2))
        {
            _lanBaoMatKetNoi = DateTime.Now;
            var phut = (int)(DateTime.Now - _batDauMatKetNoi).TotalMinutes;
            Log?.Invoke($"Vẫn chưa có mạng — đã {phut} phút, thử {_soLanThatBai} lần. Đang tiếp tục.");
        }
    }

    private static async Task Delay(TimeSpan t, CancellationToken ct)
    {
        try { await Task.Delay(t, ct); }
        catch (TaskCanceledException) { }
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _doIp.Dispose();
    }
}
