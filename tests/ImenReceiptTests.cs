/*
 * Tests receipt handling without a database. An unreadable barcode is answered before any
 * connection is opened. ImenBarcode.ResolveDocno is checked against a table of scans.
 * ImenReceiptPaymentPolicy is checked for the order of its rejections and for when it consults the
 * cash lookup.
 */
using KioskHelperService;

public class ImenReceiptTests
{
    [Fact]
    public async Task UnreadableBarcodeIsAnsweredWithoutDatabase()
    {
        // An empty connection string would throw if the service opened it.
        var response = await new ImenReceiptService(string.Empty).GetReceiptAsync("#!", CancellationToken.None);

        Assert.False(response.Success);
        Assert.Equal("بارکد فیش خوانا نیست.", response.Message);
    }

    /// <summary>
    /// Each row pairs a scan with the docno it must resolve to. Null marks a scan that must be
    /// refused, such as empty, zero, a bare "$" or a number too large for a long.
    /// </summary>
    [Theory]
    [InlineData("1000", 1000L)]
    [InlineData("$10", 36L)]
    [InlineData("a", 10L)]
    [InlineData("$-10", 36L)]
    [InlineData("12ZZZ$A", 10L)]
    [InlineData("*1*0*", 10L)]
    [InlineData("1Y2P0IJ32E8E7", long.MaxValue)]
    [InlineData("", null)]
    [InlineData("0", null)]
    [InlineData("$", null)]
    [InlineData("A-1", null)]
    [InlineData("$10000000000000", null)]
    [InlineData("99999999999999999999", null)]
    public void ResolveDocnoRules(string scanned, long? expected) =>
        Assert.Equal(expected, ImenBarcode.ResolveDocno(scanned));

    [Fact]
    public async Task PolicyChecksInOrder()
    {
        static ImenReceiptRow Row(double remain, bool inUse, long? docno) =>
            new() { Dto = new ImenReceiptDto { RemainPrice = remain, Docno = docno }, InUse = inUse };
        var asked = new List<long>();
        // Records every docno the policy looks up, and reports a cash document only for 7.
        Func<long, Task<bool>> cashExists = docno => { asked.Add(docno); return Task.FromResult(docno == 7); };

        // A row with zero remaining that is also in use gets the first message, so that check
        // comes before the in-use check.
        Assert.Equal("این فیش قبلاً پرداخت شده است.", await ImenReceiptPaymentPolicy.GetRejectionAsync(Row(0, true, 5), cashExists));
        Assert.Equal("این فیش در صندوق باز است.", await ImenReceiptPaymentPolicy.GetRejectionAsync(Row(10, true, 5), cashExists));
        // A null docno is rejected without any lookup, as the empty list below confirms.
        Assert.Equal("برای این فیش قبلاً سند صندوق ثبت شده است.", await ImenReceiptPaymentPolicy.GetRejectionAsync(Row(10, false, null), cashExists));
        Assert.Empty(asked);
        Assert.Equal("برای این فیش قبلاً سند صندوق ثبت شده است.", await ImenReceiptPaymentPolicy.GetRejectionAsync(Row(10, false, 7), cashExists));
        // Null means no rejection.
        Assert.Null(await ImenReceiptPaymentPolicy.GetRejectionAsync(Row(10, false, 5), cashExists));
        // Only the two rows that passed the earlier checks reached the lookup, in call order.
        Assert.Equal(new long[] { 7, 5 }, asked);
    }
}
