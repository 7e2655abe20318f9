/*
 * Wraps the print job stored procedures in async Dapper calls, each opening its own SqlConnection
 * and disposing it when the call ends. Callers dequeue a job for an agent, acknowledge it with a
 * state and optional error, requeue it, reclaim stale jobs, or list recent ones. Only the
 * connection string is kept between calls.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using NinePrinterServer.Core.Models;

namespace NinePrinterServer.Core.Data;

public sealed class PrintJobRepository
{
    // Ma loi SQL Server "khong tim thay stored procedure" (msgnumber).
    private const int ErrKhongCoSP = 2812;

    private readonly string _cs;
    public PrintJobRepository(string connectionString) => _cs = connectionString;

    public async Task<PrintJob?> DequeueAsync(string agentId, string? storeId = null,
        string? maMay = null, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        // A null storeId or maMay is left out of the parameters entirely instead of being sent as
        // NULL, so the procedure's own defaults apply; for example, storeId "A" with maMay null
        // sends only AgentId and StoreId.
        object args = (storeId, maMay) switch
        {
            (null, null) => new { AgentId = agentId },
            (_, null) => new { AgentId = agentId, StoreId = storeId },
            (null, _) => new { AgentId = agentId, MaMay = maMay },
            _ => new { AgentId = agentId, StoreId = storeId, MaMay = maMay },
        };
        // Gives null when the procedure returns no row; otherwise only the first row is mapped to
        // PrintJob.
        return await conn.QueryFirstOrDefaultAsync<PrintJob>(new CommandDefinition(
            "dbo.ninepos_web_PrintJob_Dequeue", args,
            commandType: CommandType.StoredProcedure, cancellationToken: ct));
    }

    public async Task AckAsync(long jobId, string state, string? error, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        // The state goes to the procedure unvalidated, and a null error is sent as a database
        // NULL.
        await conn.ExecuteAsync(new CommandDefinition(
            "dbo.ninepos_web_PrintJob_Ack",
            new { JobId = jobId, State = state, Error = error },
            commandType: CommandType.StoredProcedure, cancellationToken: ct));
    }

    public async Task RequeueAsync(long jobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        await conn.ExecuteAsync(new CommandDefinition(
            "dbo.ninepos_web_PrintJob_Requeue",
            new { JobId = jobId },
            commandType: CommandType.StoredProcedure, cancellationToken: ct));
    }

    /// <summary>
    /// Goi SP reclaim cac don; tra ve so dong bi anh huong, hoac 0 neu SP chua duoc tao.
    /// </summary>
    public async Task<int> ReclaimAsync(string agentId, int minutes, int maxAttempts, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        // Error 2812 means the procedure is missing, which counts as zero rows reclaimed; any
        // other SqlException still propagates.
        try
        {
            return await conn.ExecuteAsync(new CommandDefinition(
                "dbo.ninepos_web_PrintJob_Reclaim",
                new { AgentId = agentId, Minutes = minutes, MaxAttempts = maxAttempts },
                commandType: CommandType.StoredProcedure, cancellationToken: ct));
        }
        catch (SqlException ex) when (ex.Number == ErrKhongCoSP)
        {
            // SP chua duoc ap dung -> im lang tra ve 0.
            return 0;
        }
    }

    public async Task<IReadOnlyList<PrintJob>> RecentAsync(string agentId, int top = 50, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        var rows = await conn.QueryAsync<PrintJob>(new CommandDefinition(
            "dbo.ninepos_web_PrintJob_Recent",
            new { AgentId = agentId, Top = top },
            commandType: CommandType.StoredProcedure, cancellationToken: ct));
        // An empty result gives an empty list rather than null.
        return rows.AsList();
    }
}
