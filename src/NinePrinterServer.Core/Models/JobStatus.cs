/*
 * Lowercase string constants naming print job states: queued, printing, printed, failed.
 */
namespace NinePrinterServer.Core.Models;

public static class JobStatus
{
    public const string Queued = "queued";
    public const string Printing = "printing";
    public const string Printed = "printed";
    public const string Failed = "failed";
}
