/*
 * Mutable data holder for one print job; its strings default to empty except Error and the
 * nullable ones, which start as null.
 */
using System;

namespace NinePrinterServer.Core.Models
{
    public sealed class PrintJob
    {
        public long JobId { get; set; }
        public string AgentId { get; set; } = "";
        public string StoreId { get; set; } = "";
        public string MayIn { get; set; } = "";
        public string MauPhieuIn { get; set; } = "";
        public int SoBan { get; set; } = 1;
        public string NoiDung { get; set; } = "";
        /// <summary>
        /// New jobs start in the "queued" state unless a caller sets another value.
        /// </summary>
        public string State { get; set; } = "queued";
        public string? Loai { get; set; }
        public string? QrField { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// Has no initializer, so Error stays null until assigned.
        /// </summary>
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PrintedAt { get; set; }
    }
}
