namespace Ballast.Core;

/// <summary>
/// Presentation for <see cref="Risk" />, kept out of the values themselves.
///
/// An enum cannot carry a string per member, and giving a card a
/// <c>switch</c> expression of its own is how two of them end up worded
/// differently.
/// </summary>
public static class RiskInfo
{
    /// <summary>
    /// The badge text.
    /// </summary>
    public static string Label(this Risk risk)
    {
        // Everything not listed, including ReportOnly, shows as "Kept".
        return risk switch
        {
            Risk.Safe => "Safe",
            Risk.Review => "Rebuilds",
            Risk.Caution => "Careful",
            _ => "Kept",
        };
    }

    /// <summary>
    /// Whether a risk band may be chosen at all.
    ///
    /// <see cref="Risk.ReportOnly" /> is not reachable through the dialog;
    /// this is the second check for a caller that hands a selection directly.
    /// </summary>
    public static bool IsSelectable(this Risk risk)
    {
        // Only ReportOnly is blocked, so any band added later is selectable unless excluded here.
        return risk != Risk.ReportOnly;
    }

    /// <summary>
    /// Whether a run starts with this item already marked.
    /// </summary>
    public static bool DefaultsOn(this Risk risk)
    {
        // Only Safe starts marked; Review and Caution need the user to opt in.
        return risk == Risk.Safe;
    }

    /// <summary>
    /// Whether cleaning uses the user's Recycle Bin rather than deleting.
    /// </summary>
    public static bool UsesRecycleBin(this Risk risk)
    {
        // Safe items are deleted outright, while the two bands that start unmarked can be restored
        // from the bin.
        return risk is Risk.Review or Risk.Caution;
    }
}
