// Bản thay thế SQL Server — phần dữ liệu: CSDL 9POS trên SQLite, các stored procedure mà các
// repository gọi (viết bằng C#), và việc đổi câu T-SQL đơn giản sang SQLite.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerGia;

/// <summary>Một bảng kết quả; Kieu mỗi cột: i int, l bigint, b bit, f float, d datetime, s nvarchar(max).</summary>
public sealed record BangKetQua(string[] Ten, char[] Kieu, List<object?[]> Dong);

/// <summary>Lỗi trả cho client với số lỗi SQL Server.</summary>
public sealed class LoiSql(int so, string thongDiep) : Exception(thongDiep)
{
    public int So { get; } = so;
}

/// <summary>Phiên của một kết nối: mã phiên, login, địa chỉ client.</summary>
public sealed record PhienSql(int Spid, string Login, string DiaChi);

public sealed class CoSoDuLieu : IDisposable
{
    private const string Bay = "datetime('now','localtime')";
    private const string CotJob = "JobId, AgentId, StoreId, MayIn, MauPhieuIn, SoBan, NoiDung, State, Loai, QrField, Attempts, Error, CreatedAt, PrintedAt";
    private readonly SqliteConnection _kn;
    private readonly Func<IEnumerable<PhienSql>> _cacPhien;
    private readonly Dictionary<string, Func<PhienSql, Dictionary<string, object?>, List<object>>> _sp;

    public CoSoDuLieu(string duongDan, Func<IEnumerable<PhienSql>> cacPhien)
    {
        _cacPhien = cacPhien;
        _kn = new SqliteConnection("Data Source=" + duongDan);
        _kn.Open();
        Chay("""
            CREATE TABLE IF NOT EXISTS ninepos_web_PrintJob(JobId INTEGER PRIMARY KEY AUTOINCREMENT, AgentId TEXT, StoreId TEXT,
              MayIn TEXT, MauPhieuIn TEXT, SoBan INT DEFAULT 1, NoiDung TEXT, State TEXT DEFAULT 'queued', Loai TEXT, QrField TEXT,
              Attempts INT DEFAULT 0, Error TEXT, CreatedAt DATETIME DEFAULT (datetime('now','localtime')), PrintedAt DATETIME,
              PickedAt DATETIME, MaMay TEXT);
            CREATE TABLE IF NOT EXISTS hipos_sys_Store(MaChuoi TEXT, StoreID TEXT, TenStore TEXT);
            CREATE TABLE IF NOT EXISTS hipos_DM_DS_KhuVuc(StoreID TEXT, MayInTTinh TEXT, MayInTToan TEXT, MayInKiemSL TEXT);
            CREATE TABLE IF NOT EXISTS hipos_DM_DS_MayInCheBien(StoreID TEXT, MayIn TEXT);
            CREATE TABLE IF NOT EXISTS hipos_sys_CauHinh_Client(MaCH TEXT, StoreID TEXT, GiaTri TEXT);
            CREATE TABLE IF NOT EXISTS ninepos_web_PrintServer_MaMay(MaMay TEXT PRIMARY KEY, AgentId TEXT, StoreId TEXT, GhiChu TEXT,
              LaChinh BIT DEFAULT 0, LanCuoi DATETIME);
            CREATE TABLE IF NOT EXISTS zalbero_web_IPQuan(StoreID TEXT, IP TEXT, LanCuoi DATETIME);
            CREATE TABLE IF NOT EXISTS zalbero_web_IPQuan_LoginChoPhep(LoginName TEXT);
            """);
        _sp = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ninepos_web_PrintJob_Dequeue"] = Dequeue,
            ["ninepos_web_PrintJob_Ack"] = (_, p) => [Chay($"UPDATE ninepos_web_PrintJob SET State = @State, Error = @Error, " +
                $"PrintedAt = CASE WHEN @State = 'printed' THEN {Bay} ELSE PrintedAt END WHERE JobId = @JobId", p)],
            ["ninepos_web_PrintJob_Requeue"] = (_, p) => [Chay("UPDATE ninepos_web_PrintJob SET State = 'queued', Error = NULL, " +
                "PrintedAt = NULL WHERE JobId = @JobId", p)],
            ["ninepos_web_PrintJob_Reclaim"] = (_, p) => [Chay("UPDATE ninepos_web_PrintJob SET State = CASE WHEN Attempts < @MaxAttempts " +
                "THEN 'queued' ELSE 'failed' END WHERE AgentId = @AgentId AND State = 'printing' " +
                $"AND PickedAt < datetime('now','localtime', '-' || @Minutes || ' minutes')", p)],
            ["ninepos_web_PrintJob_Recent"] = (_, p) => [Doc($"SELECT {CotJob} FROM ninepos_web_PrintJob WHERE AgentId = @AgentId " +
                "ORDER BY CreatedAt DESC, JobId DESC LIMIT @Top", p)],
            ["ninepos_web_DangKyMaMay"] = DangKyMaMay,
            ["ninepos_web_KiemTraMaMay"] = (_, p) => [TrangThaiMaMay(p)],
            ["ninepos_web_PrintJob_UpdateClientIP"] = UpdateClientIP,
        };
    }

    /// <summary>Chạy một stored procedure; kết quả: các bảng và số dòng đổi (int).</summary>
    public List<object> GoiSp(string ten, Dictionary<string, object?> thamSo, PhienSql phien, CancellationToken ct)
    {
        var tenGon = ten.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? ten[4..] : ten;
        if (!_sp.TryGetValue(tenGon, out var sp)) throw new LoiSql(2812, $"Could not find stored procedure '{ten}'.");
        return ChayKhoa(ct, () => sp(phien, thamSo));
    }

    /// <summary>Chạy câu T-SQL (batch hoặc sp_executesql) sau khi đổi sang SQLite.</summary>
    public List<object> ChaySql(string tsql, Dictionary<string, object?> thamSo, PhienSql phien, CancellationToken ct)
    {
        var sql = DoiSangSqlite(tsql, phien.Spid);
        return ChayKhoa(ct, () =>
        {
            if (sql.Contains("sys_", StringComparison.OrdinalIgnoreCase)) LamMoiBangHeThong();
            using var cmd = Lenh(sql, thamSo);
            using var rd = cmd.ExecuteReader();
            var ra = new List<object>();
            do { if (rd.FieldCount > 0) ra.Add(DocBang(rd, [])); } while (rd.NextResult());
            if (rd.RecordsAffected >= 0) ra.Add(rd.RecordsAffected);
            return ra;
        });
    }

    // Một kết nối SQLite dùng chung: mỗi lúc một lệnh; hủy = sqlite3_interrupt.
    private List<object> ChayKhoa(CancellationToken ct, Func<List<object>> viec)
    {
        lock (_kn)
        {
            ct.ThrowIfCancellationRequested();
            using var dk = ct.Register(() => SQLitePCL.raw.sqlite3_interrupt(_kn.Handle));
            try { return viec(); }
            catch (SqliteException ex) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ex.Message, ct); }
            catch (SqliteException ex) when (ex.Message.Contains("no such table"))
            {
                var ten = Regex.Match(ex.Message, @"no such table: ([\w.]+)").Groups[1].Value;
                throw new LoiSql(208, $"Invalid object name '{ten}'.");
            }
            catch (SqliteException ex) { throw new LoiSql(50000, ex.Message); }
        }
    }

    /// <summary>Chạy tệp SQL (dữ liệu mẫu) khi khởi động.</summary>
    public void ChayTep(string tep) => ChaySql(File.ReadAllText(tep), new(), new PhienSql(0, "seed", "127.0.0.1"), default);

    // ======== Stored procedure ========

    private List<object> Dequeue(PhienSql _, Dictionary<string, object?> p)
    {
        p.TryAdd("StoreId", null);
        p.TryAdd("MaMay", null);
        if (p["MaMay"] is string ma)
        {
            var chinh = Doc("SELECT MaMay FROM ninepos_web_PrintServer_MaMay WHERE AgentId = @AgentId AND LaChinh = 1", p);
            if (chinh.Dong.Count > 0 && !Equals(chinh.Dong[0][0], ma))
                return [Doc($"SELECT {CotJob} FROM ninepos_web_PrintJob WHERE 0", p)];
        }
        var id = Doc("SELECT JobId FROM ninepos_web_PrintJob WHERE AgentId = @AgentId AND State = 'queued' " +
                     "AND (@StoreId IS NULL OR StoreId = @StoreId) ORDER BY JobId LIMIT 1", p);
        p["Id"] = id.Dong.Count > 0 ? id.Dong[0][0] : null;
        Chay($"UPDATE ninepos_web_PrintJob SET State = 'printing', Attempts = Attempts + 1, PickedAt = {Bay}, MaMay = @MaMay " +
             "WHERE JobId = @Id AND State = 'queued'", p);
        return [Doc($"SELECT {CotJob} FROM ninepos_web_PrintJob WHERE JobId = @Id", p)];
    }

    private List<object> DangKyMaMay(PhienSql _, Dictionary<string, object?> p)
    {
        p.TryAdd("GhiChu", null);
        p.TryAdd("StoreId", null);
        Chay("INSERT INTO ninepos_web_PrintServer_MaMay(MaMay, AgentId, StoreId, GhiChu, LaChinh, LanCuoi) " +
             $"VALUES(@MaMay, @AgentId, @StoreId, @GhiChu, 0, {Bay}) ON CONFLICT(MaMay) DO UPDATE SET AgentId = @AgentId, " +
             $"StoreId = @StoreId, GhiChu = @GhiChu, LanCuoi = {Bay}", p);
        var coChinh = Doc("SELECT 1 FROM ninepos_web_PrintServer_MaMay WHERE AgentId = @AgentId AND LaChinh = 1", p).Dong.Count > 0;
        if (Equals(p["DatLamChinh"], true) || !coChinh)
            Chay("UPDATE ninepos_web_PrintServer_MaMay SET LaChinh = (MaMay = @MaMay) WHERE AgentId = @AgentId", p);
        return [TrangThaiMaMay(p)];
    }

    private BangKetQua TrangThaiMaMay(Dictionary<string, object?> p) => Doc("""
        SELECT IFNULL((SELECT LaChinh FROM ninepos_web_PrintServer_MaMay WHERE MaMay = @MaMay AND AgentId = @AgentId), 0) AS LaChinh,
          EXISTS(SELECT 1 FROM ninepos_web_PrintServer_MaMay WHERE MaMay = @MaMay AND AgentId = @AgentId) AS DaDangKy,
          (SELECT MaMay FROM ninepos_web_PrintServer_MaMay WHERE AgentId = @AgentId AND LaChinh = 1) AS MaMayChinh,
          (SELECT IFNULL(NULLIF(GhiChu, ''), MaMay) FROM ninepos_web_PrintServer_MaMay WHERE AgentId = @AgentId AND LaChinh = 1) AS MayChinh,
          (SELECT COUNT(*) FROM ninepos_web_PrintServer_MaMay WHERE AgentId = @AgentId) AS SoMayDangKy
        """, p, ("LaChinh", 'b'), ("DaDangKy", 'b'), ("MaMayChinh", 's'), ("MayChinh", 's'), ("SoMayDangKy", 'i'));

    private List<object> UpdateClientIP(PhienSql phien, Dictionary<string, object?> p)
    {
        p["IP"] = p.GetValueOrDefault("IPDiaChi") as string ?? phien.DiaChi;
        p["Login"] = phien.Login;
        var kieu = new[] { ("KetQua", 's'), ("IP", 's'), ("DanhSach", 's'), ("MoTa", 's') };
        if (Doc("SELECT 1 FROM zalbero_web_IPQuan_LoginChoPhep", p).Dong.Count > 0
            && Doc("SELECT 1 FROM zalbero_web_IPQuan_LoginChoPhep WHERE LoginName = @Login", p).Dong.Count == 0)
            return [Doc("SELECT 'TUCHOI' AS KetQua, @IP AS IP, NULL AS DanhSach, " +
                        "'Login ' || @Login || ' không được phép cập nhật IP quán' AS MoTa", p, kieu)];
        Chay("DELETE FROM zalbero_web_IPQuan WHERE StoreID = @StoreID AND IP = @IP", p);
        Chay($"INSERT INTO zalbero_web_IPQuan(StoreID, IP, LanCuoi) VALUES(@StoreID, @IP, {Bay})", p);
        Chay("DELETE FROM zalbero_web_IPQuan WHERE StoreID = @StoreID " +
             "AND LanCuoi < datetime('now','localtime', '-' || @giuGio || ' hours')", p);
        p["DanhSach"] = Doc("SELECT group_concat(IP, ',') FROM (SELECT IP FROM zalbero_web_IPQuan WHERE StoreID = @StoreID " +
                            "ORDER BY LanCuoi DESC)", p).Dong[0][0];
        Chay("DELETE FROM hipos_sys_CauHinh_Client WHERE MaCH = 'IP_QUAN' AND StoreID = @StoreID", p);
        Chay("INSERT INTO hipos_sys_CauHinh_Client(MaCH, StoreID, GiaTri) VALUES('IP_QUAN', @StoreID, @DanhSach)", p);
        return [Doc("SELECT 'OK' AS KetQua, @IP AS IP, @DanhSach AS DanhSach, NULL AS MoTa", p, kieu)];
    }

    // ======== SQLite ========

    private SqliteCommand Lenh(string sql, Dictionary<string, object?> p)
    {
        var cmd = _kn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in p)
            if (Regex.IsMatch(sql, "@" + Regex.Escape(k) + @"\b", RegexOptions.IgnoreCase))
                cmd.Parameters.AddWithValue("@" + k, v switch { null => DBNull.Value, bool b => b ? 1 : 0, _ => v });
        return cmd;
    }

    private int Chay(string sql, Dictionary<string, object?>? p = null)
    {
        using var cmd = Lenh(sql, p ?? new());
        return cmd.ExecuteNonQuery();
    }

    private BangKetQua Doc(string sql, Dictionary<string, object?> p, params (string cot, char kieu)[] kieuRieng)
    {
        using var cmd = Lenh(sql, p);
        using var rd = cmd.ExecuteReader();
        return DocBang(rd, kieuRieng);
    }

    /// <summary>Đọc hết các dòng; kiểu cột theo kiểu khai báo, cột biểu thức theo giá trị đầu tiên.</summary>
    private static BangKetQua DocBang(SqliteDataReader rd, (string cot, char kieu)[] kieuRieng)
    {
        int n = rd.FieldCount;
        var ten = Enumerable.Range(0, n).Select(rd.GetName).ToArray();
        var dong = new List<object?[]>();
        var kieu = new char[n];
        bool coDong = rd.Read();
        for (int i = 0; i < n; i++)
        {
            var t = kieuRieng.FirstOrDefault(k => k.cot == ten[i]).kieu;
            kieu[i] = t != default ? t : (rd.GetDataTypeName(i) ?? "").ToUpperInvariant() switch
            {
                "INTEGER" or "BIGINT" => 'l',
                "INT" => 'i',
                "BIT" => 'b',
                "DATETIME" => 'd',
                "REAL" or "FLOAT" or "DOUBLE" => 'f',
                _ => 's',
            };
        }
        for (; coDong; coDong = rd.Read())
            dong.Add(Enumerable.Range(0, n).Select(i => rd.IsDBNull(i) ? null : rd.GetValue(i)).ToArray());
        return new BangKetQua(ten, kieu, dong);
    }

    // sys.objects và sys.dm_exec_connections: bảng tạm, làm mới trước câu lệnh dùng tới chúng.
    private void LamMoiBangHeThong()
    {
        Chay("CREATE TEMP TABLE IF NOT EXISTS sys_objects(name TEXT, type TEXT); DELETE FROM sys_objects; " +
             "INSERT INTO sys_objects SELECT name, 'U' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'; " +
             "CREATE TEMP TABLE IF NOT EXISTS sys_dm_exec_connections(session_id INT, client_net_address TEXT); " +
             "DELETE FROM sys_dm_exec_connections;");
        foreach (var sp in _sp.Keys) Chay("INSERT INTO sys_objects VALUES(@n, 'P')", new() { ["n"] = sp });
        foreach (var ph in _cacPhien())
            Chay("INSERT INTO sys_dm_exec_connections VALUES(@s, @d)", new() { ["s"] = ph.Spid, ["d"] = ph.DiaChi });
    }

    /// <summary>T-SQL → SQLite, chỉ những gì các truy vấn của dự án dùng.</summary>
    public static string DoiSangSqlite(string tsql, int spid)
    {
        var s = Regex.Replace(tsql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bN'", "'");
        s = Regex.Replace(s, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
        s = s.Replace("@@SPID", spid.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        s = Regex.Replace(s, @"\bsys\.(objects|dm_exec_connections)\b", "sys_$1", RegexOptions.IgnoreCase);
        var top = Regex.Match(s, @"\bTOP\s*(?:\(\s*([^)]+?)\s*\)|(\d+))", RegexOptions.IgnoreCase);
        if (top.Success)
            s = s.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + (top.Groups[1].Success ? top.Groups[1] : top.Groups[2]).Value;
        // Mục "Bí_danh = biểu_thức" trong danh sách SELECT → "biểu_thức AS Bí_danh".
        return Regex.Replace(s, @"\bSELECT\s+(.*?)\s+FROM\b", m => "SELECT " + string.Join(", ", TachPhay(m.Groups[1].Value)
            .Select(muc => Regex.Match(muc, @"^\s*(\w+)\s*=\s*(.+?)\s*$", RegexOptions.Singleline) is { Success: true } a
                ? a.Groups[2].Value + " AS " + a.Groups[1].Value : muc)) + " FROM", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private static List<string> TachPhay(string s)
    {
        var ra = new List<string>();
        int sau = 0, dau = 0; bool nhay = false;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\'') nhay = !nhay;
            else if (nhay) continue;
            else if (s[i] == '(') sau++;
            else if (s[i] == ')') sau--;
            else if (s[i] == ',' && sau == 0) { ra.Add(s[dau..i]); dau = i + 1; }
        }
        ra.Add(s[dau..]);
        return ra;
    }

    public void Dispose() => _kn.Dispose();
}
