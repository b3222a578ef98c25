using System.Globalization;
using Microsoft.Data.SqlClient;

public sealed class ImenReceiptDto
{
    public int Cashid { get; set; }
    public long? Docno { get; set; }
    public double PayablePrice { get; set; }
    public double PaidPrice { get; set; }
    public double RemainPrice { get; set; }
    public string? Description { get; set; }
}

public sealed class ImenReceiptRow
{
    public required ImenReceiptDto Dto { get; init; }
    public int ExportTransId { get; init; }
    public bool FromMaster { get; init; }
    public int? MasterDocno { get; init; }
    public bool Deleted { get; init; }
    public bool InUse { get; init; }
    public int? BaseDocKindCode { get; init; }
    public int? RefNo { get; init; }
    public int? DocDate { get; init; }
}

/// <summary>
/// Checks once per process whether the database has the combined-receipt table, procedure and
/// columns, and caches the answer.
/// </summary>
public static class ImenSettlementSchema
{
    /// <summary>
    /// Added to a cashid so combined-receipt ids stay apart from ordinary ones; 5 becomes
    /// 1000000005.
    /// </summary>
    public const int MasterCashidOffset = 1_000_000_000;
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static bool? hasMasterReceipts;

    public static async Task<bool> HasMasterReceiptsAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        // Fast path without the lock. After the first answer, the schema is never queried again,
        // even if the database changes.
        if (hasMasterReceipts.HasValue) return hasMasterReceipts.Value;
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock so that callers waiting together run the query only
            // once.
            if (hasMasterReceipts.HasValue) return hasMasterReceipts.Value;

            await using var command = new SqlCommand(@"SELECT CASE WHEN
    OBJECT_ID(N'[dbo].[Exportdrugmaster]', N'U') IS NOT NULL
    AND OBJECT_ID(N'[dbo].[Sp_Exporttransinsert]', N'P') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Docno') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Orderno') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Payableprice') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Paidprice') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Ispaid') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Inuse') IS NOT NULL
    AND COL_LENGTH(N'dbo.Exportdrugmaster', N'Savedexporttransid') IS NOT NULL
THEN 1 ELSE 0 END;", connection);
            var value = await command.ExecuteScalarAsync(cancellationToken);
            // A null or DBNull result turns into 0 and is cached as false.
            hasMasterReceipts = Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
            return hasMasterReceipts.Value;
        }
        finally
        {
            Gate.Release();
        }
    }
}

public sealed class ImenReceiptResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public ImenReceiptDto? Receipt { get; set; }
}

public sealed class ImenPaymentResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public ImenReceiptDto? Receipt { get; set; }
    public double? PaidAmount { get; set; }
    public int? EPayCashId { get; set; }
}

public sealed class ImenOptionDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
}

public sealed class ImenPaymentOptionsResponse
{
    public bool Success { get; set; }
    public List<ImenOptionDto> EpayDevices { get; set; } = new();
    public List<ImenOptionDto> PosDevices { get; set; } = new();
    public List<ImenOptionDto> Users { get; set; } = new();
}
