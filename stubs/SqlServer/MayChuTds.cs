// Bản thay thế SQL Server — phần giao thức: máy chủ TDS 7.4 (không TLS) trên 127.0.0.1 cho
// Microsoft.Data.SqlClient; dữ liệu giao cho CoSoDuLieu (SQLite). Không phải SQL Server thật.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerGia;

public sealed class MayChuTds : IDisposable
{
    private static readonly byte[] Coll5 = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly TcpListener _nghe;
    private readonly CoSoDuLieu _db;
    private readonly ConcurrentDictionary<int, PhienSql> _phien = new();
    private readonly CancellationTokenSource _dung = new();
    private int _spid = 50;

    /// <summary>Cổng đang nghe.</summary>
    public int Cong { get; }

    private MayChuTds(string duongDanDb, int cong)
    {
        _db = new CoSoDuLieu(duongDanDb, () => _phien.Values);
        _nghe = new TcpListener(IPAddress.Loopback, cong);
        _nghe.Start();
        Cong = ((IPEndPoint)_nghe.LocalEndpoint).Port;
        _ = NhanAsync();
    }

    /// <summary>Mở CSDL (tạo bảng nếu thiếu), chạy tệp dữ liệu mẫu nếu có, rồi nghe trên cổng (0 = cổng trống bất kỳ).</summary>
    public static MayChuTds BatDau(string duongDanDb, int cong = 0, string? tepSeed = null)
    {
        var m = new MayChuTds(duongDanDb, cong);
        if (tepSeed != null) m._db.ChayTep(tepSeed);
        return m;
    }

    /// <summary>Chuỗi kết nối tới máy chủ này.</summary>
    public string ChuoiKetNoi(string user = "ps", string matKhau = "x")
        => $"Server=127.0.0.1,{Cong};Database=ninepos;User ID={user};Password={matKhau};Encrypt=False";

    private async Task NhanAsync()
    {
        while (!_dung.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _nghe.AcceptTcpClientAsync(_dung.Token); }
            catch { return; }
            tcp.NoDelay = true;
            _ = Task.Run(() => new KetNoi(this, tcp).ChayAsync());
        }
    }

    public void Dispose()
    {
        _dung.Cancel();
        _nghe.Stop();
        _db.Dispose();
    }

    /// <summary>Một kết nối client: đọc gói liên tục (để nhận ATTENTION), chạy lần lượt từng lệnh.</summary>
    private sealed class KetNoi(MayChuTds may, TcpClient tcp)
    {
        private readonly NetworkStream _s = tcp.GetStream();
        private readonly object _khoaGhi = new();
        private PhienSql _phien = new(0, "", ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.MapToIPv4().ToString());
        private int _coGoi = 4096;
        private Task _lenh = Task.CompletedTask;
        private CancellationTokenSource _huy = new();
        private bool _daTraLoi = true;

        public async Task ChayAsync()
        {
            try
            {
                while (true)
                {
                    var (loai, duLieu) = await DocTinAsync();
                    if (loai == 0x06)
                    {
                        lock (_khoaGhi)
                        {
                            if (_daTraLoi) GuiGoi(DoneChu(0xFD, 0x20, 0, 0));
                            else _huy.Cancel();
                        }
                        continue;
                    }
                    await _lenh;
                    _huy = new CancellationTokenSource();
                    _daTraLoi = false;
                    var ct = _huy.Token;
                    _lenh = Task.Run(() => XuLy(loai, duLieu, ct));
                }
            }
            catch { /* client đóng kết nối */ }
            finally
            {
                may._phien.TryRemove(_phien.Spid, out _);
                tcp.Dispose();
            }
        }

        private async Task<(byte, byte[])> DocTinAsync()
        {
            var ms = new MemoryStream();
            var dau = new byte[8];
            byte loai;
            while (true)
            {
                await _s.ReadExactlyAsync(dau);
                loai = dau[0];
                int dai = BinaryPrimitives.ReadUInt16BigEndian(dau.AsSpan(2)) - 8;
                var goi = new byte[dai];
                await _s.ReadExactlyAsync(goi);
                ms.Write(goi);
                if ((dau[1] & 0x01) != 0) break;
            }
            return (loai, ms.ToArray());
        }

        private void XuLy(byte loai, byte[] d, CancellationToken ct)
        {
            var w = new BoGhi(_coGoi - 8);
            try
            {
                switch (loai)
                {
                    case 0x12: TraLoiPrelogin(w); break;
                    case 0x10: DangNhap(d, w); break;
                    case 0x01:
                        {
                            int vt = BinaryPrimitives.ReadInt32LittleEndian(d);
                            var sql = Encoding.Unicode.GetString(d, vt, d.Length - vt);
                            GhiKetQua(w, may._db.ChaySql(sql, new(), _phien, ct), 0xFD);
                            break;
                        }
                    case 0x03: Rpc(d, w, ct); break;
                }
            }
            catch (OperationCanceledException) { }
            catch (LoiSql ex) { GhiLoi(w, ex.So, ex.Message); }
            catch (Exception ex) { GhiLoi(w, 50000, ex.Message); }
            lock (_khoaGhi)
            {
                _daTraLoi = true;
                GuiGoi(ct.IsCancellationRequested ? DoneChu(0xFD, 0x20, 0, 0) : w.ToArray());
            }
        }

        private static void TraLoiPrelogin(BoGhi w)
        {
            // VERSION (6 byte) ở 11, ENCRYPTION (1 byte) ở 17 = 0x02 không hỗ trợ; 0xFF kết thúc.
            w.Byte(0x00); w.U16BE(11); w.U16BE(6);
            w.Byte(0x01); w.U16BE(17); w.U16BE(1);
            w.Byte(0xFF);
            w.Bytes(new byte[] { 16, 0, 0, 0, 0, 0 });
            w.Byte(0x02);
        }

        private void DangNhap(byte[] d, BoGhi w)
        {
            _coGoi = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8)), 512, 32767);
            string Chuoi(int vt) => Encoding.Unicode.GetString(d, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(vt)),
                BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(vt + 2)) * 2);
            var db = Chuoi(68);
            _phien = _phien with { Spid = Interlocked.Increment(ref may._spid), Login = Chuoi(40) };
            may._phien[_phien.Spid] = _phien;
            w.Byte(0xE3); w.U16(8); w.Byte(7); w.Byte(5); w.Bytes(Coll5); w.Byte(0);   // collation: bắt buộc
            var tenDb = db.Length > 0 ? db : "ninepos";
            w.Byte(0xE3); w.U16((ushort)(3 + tenDb.Length * 2)); w.Byte(1); w.BVarChar(tenDb); w.Byte(0);
            var coGoi = _coGoi.ToString(CultureInfo.InvariantCulture);
            w.Byte(0xE3); w.U16((ushort)(3 + coGoi.Length * 2)); w.Byte(4); w.BVarChar(coGoi); w.Byte(0);
            const string ten = "SqlServerGia";
            w.Byte(0xAD); w.U16((ushort)(1 + 4 + 1 + ten.Length * 2 + 4)); w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.BVarChar(ten); w.Bytes(new byte[] { 16, 0, 0, 0 });
            w.Done(0xFD, 0, 0, 0);
        }

        private void Rpc(byte[] d, BoGhi w, CancellationToken ct)
        {
            var r = new BoDoc(d);
            r.Vt = BinaryPrimitives.ReadInt32LittleEndian(d);
            int dai = r.U16();
            string? tenSp = null;
            if (dai == 0xFFFF) { if (r.U16() != 10) throw new LoiSql(2812, "Chỉ hỗ trợ sp_executesql."); }
            else tenSp = r.Chuoi(dai);
            r.U16();   // cờ
            var thamSo = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var khongTen = new List<object?>();
            while (r.Vt < d.Length)
            {
                var ten = r.Chuoi(r.Byte());
                r.Byte();   // trạng thái
                var v = r.GiaTri();
                if (ten.Length == 0) khongTen.Add(v);
                else thamSo[ten.TrimStart('@')] = v;
            }
            if (tenSp == null)
            {
                // sp_executesql: @stmt, @params (không tên), rồi các giá trị.
                var cauLenh = (string)(khongTen.Count > 0 ? khongTen[0] : thamSo.GetValueOrDefault("stmt"))!;
                thamSo.Remove("stmt"); thamSo.Remove("params");
                GhiKetQua(w, may._db.ChaySql(cauLenh, thamSo, _phien, ct), 0xFF);
            }
            else GhiKetQua(w, may._db.GoiSp(tenSp, thamSo, _phien, ct), 0xFF);
            w.Done(0xFE, 0, 0, 0);
        }

        private static void GhiKetQua(BoGhi w, List<object> ketQua, byte loaiDone)
        {
            for (int k = 0; k < ketQua.Count; k++)
            {
                ushort them = (ushort)(loaiDone == 0xFD && k < ketQua.Count - 1 ? 0x01 : 0);
                if (ketQua[k] is int n) { w.Done(loaiDone, (ushort)(0x10 | them), 0xC5, n); continue; }
                var b = (BangKetQua)ketQua[k];
                w.Byte(0x81); w.U16((ushort)b.Ten.Length);
                for (int i = 0; i < b.Ten.Length; i++)
                {
                    w.U32(0); w.U16(0x0001);
                    switch (b.Kieu[i])
                    {
                        case 'i': w.Byte(0x26); w.Byte(4); break;
                        case 'l': w.Byte(0x26); w.Byte(8); break;
                        case 'b': w.Byte(0x68); w.Byte(1); break;
                        case 'f': w.Byte(0x6D); w.Byte(8); break;
                        case 'd': w.Byte(0x6F); w.Byte(8); break;
                        default: w.Byte(0xE7); w.U16(0xFFFF); w.Bytes(Coll5); break;
                    }
                    w.BVarChar(b.Ten[i]);
                }
                foreach (var dong in b.Dong)
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < dong.Length; i++) w.GhiGiaTri(b.Kieu[i], dong[i]);
                }
                w.Done(loaiDone, (ushort)(0x10 | them), 0xC1, b.Dong.Count);
            }
            if (ketQua.Count == 0 && loaiDone == 0xFD) w.Done(0xFD, 0, 0, 0);
        }

        private static void GhiLoi(BoGhi w, int so, string thongDiep)
        {
            var tenMay = "SqlServerGia";
            w.Byte(0xAA);
            w.U16((ushort)(4 + 1 + 1 + 2 + thongDiep.Length * 2 + 1 + tenMay.Length * 2 + 1 + 4));
            w.U32((uint)so); w.Byte(1); w.Byte(16);
            w.U16((ushort)thongDiep.Length); w.Bytes(Encoding.Unicode.GetBytes(thongDiep));
            w.BVarChar(tenMay); w.Byte(0); w.U32(1);
            w.Done(0xFD, 0x02, 0, 0);
        }

        private static byte[] DoneChu(byte loai, ushort trangThai, ushort lenh, long dem)
        {
            var w = new BoGhi(4088);
            w.Done(loai, trangThai, lenh, dem);
            return w.ToArray();
        }

        /// <summary>Cắt luồng token thành gói loại 0x04; gói cuối có trạng thái 0x01.</summary>
        private void GuiGoi(byte[] duLieu)
        {
            int p = _coGoi - 8, id = 1;
            var ra = new MemoryStream();
            for (int vt = 0; vt < duLieu.Length || vt == 0; vt += p)
            {
                int n = Math.Min(p, duLieu.Length - vt);
                bool cuoi = vt + n >= duLieu.Length;
                ra.Write(new byte[] { 0x04, (byte)(cuoi ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
                ra.Write(duLieu, vt, n);
                if (cuoi) break;
            }
            _s.Write(ra.ToArray());
        }
    }

    /// <summary>Ghi luồng token; biết vị trí trong gói để khúc PLP kết thúc đúng ranh giới gói.</summary>
    private sealed class BoGhi(int taiGoi)
    {
        private readonly MemoryStream _ms = new();
        public void Byte(byte b) => _ms.WriteByte(b);
        public void Bytes(byte[] b) => _ms.Write(b);
        public void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _ms.Write(b); }
        public void U16BE(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); _ms.Write(b); }
        public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); }
        public void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _ms.Write(b); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void Done(byte loai, ushort trangThai, ushort lenh, long dem) { Byte(loai); U16(trangThai); U16(lenh); U64((ulong)dem); }
        public byte[] ToArray() => _ms.ToArray();

        public void GhiGiaTri(char kieu, object? v)
        {
            if (kieu == 's')
            {
                if (v is null) { U64(ulong.MaxValue); return; }
                var b = Encoding.Unicode.GetBytes(v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture)!);
                U64((ulong)b.Length);
                for (int vt = 0; vt < b.Length;)
                {
                    int n = Math.Min(b.Length - vt, taiGoi - (int)((_ms.Position + 4) % taiGoi));
                    U32((uint)n); _ms.Write(b, vt, n); vt += n;
                }
                U32(0);
                return;
            }
            if (v is null) { Byte(0); return; }
            switch (kieu)
            {
                case 'i': Byte(4); U32((uint)Convert.ToInt32(v)); break;
                case 'l': Byte(8); U64((ulong)Convert.ToInt64(v)); break;
                case 'b': Byte(1); Byte((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); break;
                case 'f': Byte(8); U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); break;
                case 'd':
                    var t = v as DateTime? ?? DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                    var moc = new DateTime(1900, 1, 1);
                    Byte(8); U32((uint)(t.Date - moc).Days); U32((uint)Math.Round((t - t.Date).TotalMilliseconds * 0.3));
                    break;
            }
        }
    }

    /// <summary>Đọc tham số RPC: tên, TYPE_INFO, giá trị.</summary>
    private sealed class BoDoc(byte[] d)
    {
        public int Vt;
        public byte Byte() => d[Vt++];
        public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(Vt)); Vt += 2; return v; }
        private uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(Vt)); Vt += 4; return v; }
        public string Chuoi(int soKyTu) { var s = Encoding.Unicode.GetString(d, Vt, soKyTu * 2); Vt += soKyTu * 2; return s; }
        private byte[] Lay(int n) { var b = d.AsSpan(Vt, n).ToArray(); Vt += n; return b; }

        public object? GiaTri()
        {
            byte kieu = Byte();
            switch (kieu)
            {
                case 0xE7: case 0xA7: case 0xAD: case 0xA5:   // nvarchar, varchar, binary, varbinary
                    {
                        int max = U16();
                        if (kieu is 0xE7 or 0xA7) Vt += 5;
                        byte[]? b;
                        if (max == 0xFFFF)
                        {
                            ulong tong = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(Vt)); Vt += 8;
                            if (tong == ulong.MaxValue) return null;
                            var ms = new MemoryStream();
                            for (uint n; (n = U32()) != 0;) ms.Write(Lay((int)n));
                            b = ms.ToArray();
                        }
                        else { int n = U16(); if (n == 0xFFFF) return null; b = Lay(n); }
                        return kieu switch { 0xE7 => Encoding.Unicode.GetString(b), 0xA7 => Encoding.Latin1.GetString(b), _ => b };
                    }
                case 0x63:   // ntext
                    {
                        U32(); Vt += 5;
                        int n = (int)U32();
                        return n == -1 ? null : Encoding.Unicode.GetString(Lay(n));
                    }
                default:     // kiểu độ dài cố định có tiền tố độ dài: int, bit, float, datetime…
                    {
                        byte dai = Byte();
                        if (kieu is 0x6A or 0x6C) Vt += 2;   // decimal: precision, scale
                        int n = Byte();
                        if (n == 0) return null;
                        var b = Lay(n);
                        return kieu switch
                        {
                            0x26 => n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                            0x68 => b[0] != 0,
                            0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3)
                                        .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            _ => throw new LoiSql(50000, $"Kiểu tham số 0x{kieu:X2} (độ dài {dai}) chưa hỗ trợ."),
                        };
                    }
            }
        }
    }
}
