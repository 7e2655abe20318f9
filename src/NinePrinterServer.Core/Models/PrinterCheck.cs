/*
 * Plain mutable holder of two strings, each defaulting to empty, and one boolean flag.
 */
namespace NinePrinterServer.Core.Models
{
    public sealed class PrinterCheck
    {
        public string MayIn { get; set; } = "";
        public bool CoTrenWindows { get; set; }
        public string Nguon { get; set; } = "";
    }
}
