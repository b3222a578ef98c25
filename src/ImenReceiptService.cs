/*
 * Looks up a payment receipt by its scanned barcode in SQL Server and reports whether it may be
 * paid. GetReceiptAsync resolves the barcode to a document number and reads dbo.Exportdrug first.
 * It falls back to dbo.Exportdrugmaster only when the database has the master table, procedure and
 * columns. Both readers fill an ImenReceiptRow for ImenReceiptPaymentPolicy, which can query
 * dbo.Exporttrans through CashExistsAsync on the same open connection. The schema probe's answer
 * is static, so every service instance in the process shares it.
 */
using System.Globalization;
using KioskHelperService;
using Microsoft.Data.SqlClient;

/// <summary>
/// These are the receipt fields returned to the caller. Amounts are 0 where the column is null, and
/// Docno is null where its column is.
/// </summary>
public sealed class ImenReceiptDto
{
    public int Cashid { get; set; }
    public long? Docno { get; set; }
    public double PayablePrice { get; set; }
    public double PaidPrice { get; set; }
    public double RemainPrice { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Holds the receipt plus the bookkeeping columns the payment policy reads. Rows from the master
/// table leave Deleted false and the document kind, reference and date null.
/// </summary>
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

public static class ImenSettlementSchema
{
    /// <summary>
    /// Master receipts get Cashid = this offset + Orderno, so Orderno 42 becomes 1000000042.
    /// </summary>
    public const int MasterCashidOffset = 1_000_000_000;
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Stays null until a probe succeeds, then stays fixed for the process lifetime, so a schema
    /// change is not seen without a restart.
    /// </summary>
    private static bool? hasMasterReceipts;

    public static async Task<bool> HasMasterReceiptsAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        // This fast path skips the gate. The second check inside the gate stops concurrent first
        // callers from each running the probe.
        if (hasMasterReceipts.HasValue) return hasMasterReceipts.Value;
        await Gate.WaitAsync(cancellationToken);
        try
        {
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
            // A probe that throws leaves the cache null, so the next call tries again.
            var value = await command.ExecuteScalarAsync(cancellationToken);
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

public sealed class ImenReceiptService(string connectionString)
{
    public async Task<ImenReceiptResponse> GetReceiptAsync(string? barcode, CancellationToken cancellationToken)
    {
        // An unreadable or non-positive barcode returns before any connection is opened.
        if (ImenBarcode.ResolveDocno(barcode) is not { } docno)
        {
            return new ImenReceiptResponse { Message = "بارکد فیش خوانا نیست." };
        }

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        var row = await ReadReceiptAsync(connection, docno, cancellationToken);
        // The master table is consulted only when no Exportdrug row matches and the probe has
        // confirmed its schema.
        if (row is null && await ImenSettlementSchema.HasMasterReceiptsAsync(connection, cancellationToken))
        {
            row = await ReadMasterReceiptAsync(connection, docno, cancellationToken);
        }
        if (row is null)
        {
            return new ImenReceiptResponse { Message = "فیشی با این شماره یافت نشد." };
        }

        // The policy gets a callback that checks dbo.Exporttrans on this same open connection.
        var rejection = await ImenReceiptPaymentPolicy.GetRejectionAsync(row, number => CashExistsAsync(connection, number, cancellationToken));
        // The receipt is returned even when it is rejected, with the rejection text as Message.
        // Success is true only when there is no rejection.
        return new ImenReceiptResponse { Success = rejection is null, Message = rejection ?? string.Empty, Receipt = row.Dto };
    }

    private static async Task<ImenReceiptRow?> ReadReceiptAsync(SqlConnection connection, long docno, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, @"SELECT TOP (1) Exporttransid, Cashid, Docno, Payableprice, Paidprice, Remainprice,
    Description, Deleted, Inuse, Basedockindcode, Refno, Docdate, Masterdocno
FROM dbo.Exportdrug WHERE Docno = @docno;", docno);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Only the first row returned is read, and no match gives null so the caller can try the
        // master table.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // A null Cashid or Exporttransid becomes 0, null amounts become 0, and null flags become
        // false through the To* helpers.
        return new ImenReceiptRow
        {
            Dto = new ImenReceiptDto
            {
                Cashid = ToInt(reader["Cashid"]) ?? 0,
                Docno = ToLong(reader["Docno"]),
                PayablePrice = ToDouble(reader["Payableprice"]),
                PaidPrice = ToDouble(reader["Paidprice"]),
                RemainPrice = ToDouble(reader["Remainprice"]),
                Description = reader["Description"] as string,
            },
            ExportTransId = ToInt(reader["Exporttransid"]) ?? 0,
            MasterDocno = ToInt(reader["Masterdocno"]),
            Deleted = ToBool(reader["Deleted"]),
            InUse = ToBool(reader["Inuse"]),
            BaseDocKindCode = ToInt(reader["Basedockindcode"]),
            RefNo = ToInt(reader["Refno"]),
            DocDate = ToInt(reader["Docdate"]),
        };
    }

    private static async Task<ImenReceiptRow?> ReadMasterReceiptAsync(SqlConnection connection, long docno, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, @"SELECT TOP (1) Docno, Orderno, Payableprice, Paidprice, Ispaid, Inuse, Savedexporttransid
FROM dbo.Exportdrugmaster WHERE Docno = @docno;", docno);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Master rows have no remaining-price column, so RemainPrice is 0 when Ispaid is set and
        // otherwise Payableprice minus Paidprice, e.g. 500000 - 200000 = 300000. MasterDocno
        // repeats the row's own Docno.
        var payablePrice = ToDouble(reader["Payableprice"]);
        var paidPrice = ToDouble(reader["Paidprice"]);
        return new ImenReceiptRow
        {
            Dto = new ImenReceiptDto
            {
                Cashid = ImenSettlementSchema.MasterCashidOffset + (ToInt(reader["Orderno"]) ?? 0),
                Docno = ToLong(reader["Docno"]),
                PayablePrice = payablePrice,
                PaidPrice = paidPrice,
                RemainPrice = ToBool(reader["Ispaid"]) ? 0 : payablePrice - paidPrice,
            },
            ExportTransId = ToInt(reader["Savedexporttransid"]) ?? 0,
            FromMaster = true,
            MasterDocno = ToInt(reader["Docno"]),
            InUse = ToBool(reader["Inuse"]),
        };
    }

    /// <summary>
    /// Whether a cash document for the number is already in dbo.Exporttrans, where
    /// Sp_Exporttransinsert puts them.
    /// </summary>
    private static async Task<bool> CashExistsAsync(SqlConnection connection, long docno, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Exporttrans WHERE Docno = @docno) THEN 1 ELSE 0 END;", docno);
        // The CASE yields 1 or 0, so the scalar is not null here.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) == 1;
    }

    private static SqlCommand CreateCommand(SqlConnection connection, string sql, long docno)
    {
        var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@docno", docno);
        return command;
    }

    private static int? ToInt(object value) => value is DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    private static long? ToLong(object value) => value is DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    private static double ToDouble(object value) => value is DBNull ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    private static bool ToBool(object value) => value is not DBNull && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
}
