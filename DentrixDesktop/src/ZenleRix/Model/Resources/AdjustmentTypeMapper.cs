/*
 * Classifies an adjustment description into one of two AdjustmentType values through a fixed
 * lookup table, and falls back to adjustment for any description the table does not contain.
 */
namespace ZenleRix.Model.Resources;

public static class AdjustmentTypeMapper
{
    /// <summary>
    /// Each key keeps its leading + or - sign as part of the text. So "+Merchant Processing Fee"
    /// and "-Merchant Processing Fee" are separate entries, as are "+Patient Refund" and "+Patient
    /// Refund +". Matching is ordinal and ignores case, so "-cash payment" finds the "-Cash
    /// Payment" entry. Extra spaces or a missing sign do not match.
    /// </summary>
    private static readonly Dictionary<string, AdjustmentType> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["-Professional Courtesy"] = AdjustmentType.adjustment,
        ["-Full-Payment Courtesy"] = AdjustmentType.collection_adjustment,
        ["-Credit Adjustment"] = AdjustmentType.adjustment,
        ["+Debit Adjustment"] = AdjustmentType.adjustment,
        ["+Patient Refund"] = AdjustmentType.collection_adjustment,
        ["+Patient Refund +"] = AdjustmentType.collection_adjustment,
        ["-Insurance Write-Off"] = AdjustmentType.adjustment,
        ["+Online Credit Card Credit"] = AdjustmentType.collection_adjustment,
        ["+Electronic Check Credit"] = AdjustmentType.collection_adjustment,
        ["-Senior Citizen Courtesy"] = AdjustmentType.adjustment,
        ["+NSF Check"] = AdjustmentType.collection_adjustment,
        ["+NSF Bank Fee"] = AdjustmentType.collection_adjustment,
        ["+Insurance Over-pmt Refund"] = AdjustmentType.collection_adjustment,
        ["-Family/Friend Courtesy"] = AdjustmentType.adjustment,
        ["-Staff Courtesy"] = AdjustmentType.adjustment,
        ["-In-office Write-off"] = AdjustmentType.adjustment,
        ["-Charitable Contribution"] = AdjustmentType.collection_adjustment,
        ["+Collected - Bad Debt"] = AdjustmentType.collection_adjustment,
        ["-Bankruptcy Write-off"] = AdjustmentType.collection_adjustment,
        ["+Transfer Balance Debit"] = AdjustmentType.collection_adjustment,
        ["-Transfer Balance Credit"] = AdjustmentType.collection_adjustment,
        ["+Misc. Debit"] = AdjustmentType.adjustment,
        ["-Misc. Credit"] = AdjustmentType.adjustment,
        ["+Initial Balance Forward"] = AdjustmentType.collection_adjustment,
        ["-Initial Credit Balance Forward"] = AdjustmentType.collection_adjustment,
        ["+Insurance Balance Forward"] = AdjustmentType.collection_adjustment,
        ["+Sales Tax"] = AdjustmentType.collection_adjustment,
        ["-Cash Payment"] = AdjustmentType.collection_adjustment,
        ["+Merchant Processing Fee"] = AdjustmentType.collection_adjustment,
        ["-Merchant Processing Fee"] = AdjustmentType.collection_adjustment,
        ["-Insurance Refund"] = AdjustmentType.collection_adjustment
    };

    public static AdjustmentType GetType(string descript)
    {
        // Any unmatched description, including an empty string, yields adjustment rather than an
        // error. For example, "-Unknown Credit" returns adjustment, while "+sales tax" returns
        // collection_adjustment. A null argument is not handled here and makes the dictionary
        // lookup throw.
        return _map.TryGetValue(descript, out var type)
            ? type
            : AdjustmentType.adjustment;
    }
}
