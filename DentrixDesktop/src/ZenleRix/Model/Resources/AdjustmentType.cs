namespace ZenleRix.Model.Resources;

/// <summary>
/// The ledger category an adjustment is reported under.
/// </summary>
public enum AdjustmentType
{
    adjustment,
    collection_adjustment
}
