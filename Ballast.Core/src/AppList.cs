namespace Ballast.Core;

/// <summary>Filtering and ordering of installed programs — pure, so the view is testable.</summary>
public static class AppList
{
    public enum Sort { Size, Recent, Name }

    /// <summary>The list as the operator sees it: filter, then sort. Name and publisher both
    /// match — people half-remember either one, and match-only-one hides exactly the entry
    /// they were trying to find.</summary>
    public static IReadOnlyList<InstalledApp> Visible(
        IEnumerable<InstalledApp> apps, string query, Sort sort)
    {
        // A blank or whitespace-only query keeps every entry; otherwise it's trimmed, so stray
        // spaces typed around a name still match.
        var filtered = apps.Where(a =>
            string.IsNullOrWhiteSpace(query) ||
            a.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
            a.Publisher.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase));

        // Anything other than Recent or Name falls to size, largest first. Entries with no install
        // date sort as oldest under Recent.
        IEnumerable<InstalledApp> ordered = sort switch
        {
            Sort.Recent => filtered.OrderByDescending(a => a.Installed ?? DateTime.MinValue),
            Sort.Name => filtered.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => filtered.OrderByDescending(a => a.Bytes),
        };
        // Materialised once so the result doesn't re-run the filter and sort each time it's
        // enumerated.
        return ordered.ToList();
    }

    /// <summary>Drop the second half of a pair — the same program registered twice,
    /// differing only by which side it was installed for.</summary>
    public static IReadOnlyList<InstalledApp> Dedupe(IEnumerable<InstalledApp> apps) =>
        apps.GroupBy(a => (Name: a.Name.ToLowerInvariant(), a.Version))
            .Select(g => g.OrderByDescending(a => a.Bytes).First())
            .ToList();
}
