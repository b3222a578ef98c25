namespace KioskHelperService;

/// <summary>
/// Reception-side gate for paying an IMEN (Khadamat) receipt into the cash register.
/// </summary>
/// <remarks>
/// A receipt can be cashed only while it is still un-paid (<c>RemainPrice &gt; 0</c>), is not
/// already in the open register, has a document number, and no cash document exists for that number.
/// </remarks>
public static class ImenReceiptPaymentPolicy
{
    /// <summary>
    /// Returns null when cashing is allowed.
    /// </summary>
    public static async Task<string?> GetRejectionAsync(
        ImenReceiptRow receipt,
        Func<long, Task<bool>> cashExists)
    {
        // Checks run in order, so a paid receipt is reported as paid even if it is also open in
        // the register.
        if (receipt.Dto.RemainPrice <= 0)
        {
            return "این فیش قبلاً پرداخت شده است.";
        }
        if (receipt.InUse)
        {
            return "این فیش در صندوق باز است.";
        }
        // A missing document number refuses with the same message as an existing cash document,
        // and short-circuits so cashExists is never called without a number.
        if (receipt.Dto.Docno is not { } docno || await cashExists(docno))
        {
            return "برای این فیش قبلاً سند صندوق ثبت شده است.";
        }
        return null;
    }
}
