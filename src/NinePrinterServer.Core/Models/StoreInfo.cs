/*
 * Plain mutable holder of three strings, each defaulting to an empty string.
 */
namespace NinePrinterServer.Core.Models
{
    public sealed class StoreInfo
    {
        public string MaChuoi { get; set; } = "";
        public string StoreID { get; set; } = "";
        public string TenStore { get; set; } = "";
    }
}
