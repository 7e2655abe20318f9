// Bản thay thế Microsoft.Win32.SystemEvents ngoài Windows — gói thật ném PlatformNotSupportedException
// khi đăng ký sự kiện. Máy này không có sự kiện nguồn điện nên PowerModeChanged không bao giờ xảy ra.
namespace Microsoft.Win32;

public enum PowerModes { Resume = 1, StatusChange = 2, Suspend = 3 }

public sealed class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public static class SystemEvents
{
    public static event PowerModeChangedEventHandler? PowerModeChanged { add { } remove { } }
}
