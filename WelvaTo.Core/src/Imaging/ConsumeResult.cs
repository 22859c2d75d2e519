namespace WelvaTo.Core.Imaging;

/// <summary>
/// Ergebnis einer Budget-Prüfung/-Konsumption.
/// </summary>
/// <param name="Success">True if the requested budget was available.</param>
/// <param name="RemainingBudget">Remaining budget after the operation.</param>
/// <param name="NeededBytes">Bytes requested.</param>
/// <param name="ConsumedBytes">Actually deducted from the budget.</param>
/// <param name="FreeBudget">Free budget value.</param>
public record ConsumeResult(
    bool Success,
    long RemainingBudget,
    long NeededBytes,
    long ConsumedBytes,
    long FreeBudget)
{
    /// <summary>
    /// Result for operations without budget tracking: always Success=true, no deduction.
    /// </summary>
    public static readonly ConsumeResult NoTracking = new(
        Success: true, RemainingBudget: 0, NeededBytes: 0, ConsumedBytes: 0, FreeBudget: 0);
}
