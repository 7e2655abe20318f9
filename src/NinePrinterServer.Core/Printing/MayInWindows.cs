using System.Runtime.Versioning;

namespace NinePrinterServer.Core.Printing;

/// <summary>
/// A Windows printer entry; DriverName and Status may be null, Name and PortName are declared
/// non-null.
/// </summary>
public sealed record MayInWindows(
    string Name,
    string? DriverName,
    string PortName,
    string? Status,
    bool Shared);

/// <summary>Cổng TCP/IP của máy in (vd 192.168.1.100:9100). PortNumber null = không đọc được số cổng.</summary>
public sealed record CongMayIn(string Name, string? HostAddress, int? PortNumber);

/// <summary>Kết quả một lệnh: thành công hay không và nội dung xuất ra.</summary>
public sealed record KetQuaLenh(bool ThanhCong, string Output);
