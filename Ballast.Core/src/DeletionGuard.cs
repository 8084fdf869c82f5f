using System;
using System.Collections.Generic;
using System.Linq;

namespace Ballast.Core;

/// <summary>
/// Refuses any candidate whose exact path sits outside the recognized owned-path grammar. Built from
/// <see cref="CleanupTarget"/> values Ballast already ships, so it carries no independently writable allow-list.
///
/// Risk tiers are never the defense; this is defense in depth, never a marketed guarantee.
///
/// Every owned shape is an exact descent from its base with no parent step, so this exact grammar decides
/// membership. Reserved home areas and components refuse a path even where a rule would match it.
/// </summary>
public sealed class DeletionGuard
{
    static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    /// <summary>Home folder areas refused unless a shipped rule grants the path.</summary>
    static readonly HashSet<string> ProtectedTop = new(Ci)
    {
        "Documents", "Desktop", "Pictures", "Videos", "Music", "Favorites", "Contacts", "Links",
        "Saved Games", "Searches", "OneDrive", "AppData",
        "Dropbox", ".ssh", ".gnupg", ".aws", ".config", ".kube", ".docker",
        ".codex", ".claude", ".cursor", ".agents", ".openai",
    };
    static readonly HashSet<string> ForbiddenComponents = new(Ci)
    {
        ".git", ".ssh", ".gnupg", ".aws", ".kube", ".codex", ".claude", ".cursor", ".agents", ".openai",
    };

    enum Kind { Exact, Children, Nested, Suffix }
    /// <summary>
    /// Base is normalized in the constructor; Depth and Leaf apply only to Nested, Suffix only to
    /// Suffix rules.
    /// </summary>
    sealed record Rule(string Base, Kind Kind, int Depth = 0, string? Leaf = null, string Suffix = "")
    {
        /// <summary>
        /// Search-derived suffix rules are the only ones that are not explicit; they cannot lift a
        /// reserved home area outside AppData.
        /// </summary>
        public bool IsExplicit => Kind != Kind.Suffix;

        public bool Matches(string path) => Kind switch
        {
            Kind.Exact => WinPath.SameAs(path, Base) || WinPath.SameAs(WinPath.Parent(path), Base),
            Kind.Children => WinPath.IsInside(path, Base) && WinPath.SameAs(WinPath.Parent(path), Base),
            // Exactly Depth levels below the base; when a leaf name is given, the last level must be it,
            // so a personal folder at the same depth stays out.
            Kind.Nested => WinPath.IsInside(path, Base)
                && WinPath.RelativeComponents(path, Base) is var rel
                && rel.Length == Depth
                && (Leaf is null || rel[^1].Equals(Leaf, StringComparison.OrdinalIgnoreCase)),
            _ => WinPath.IsInside(path, Base) && path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase),
        };
    }

    readonly string _home;
    readonly Func<string, bool> _isLink;
    readonly List<Rule> _rules = new();

    public DeletionGuard(string home, IEnumerable<CleanupTarget> targets, Func<string, bool> isLink)
    {
        _home = WinPath.Normalize(home);
        _isLink = isLink;

        // Only selectable risks produce rules, so a target that can never be offered for deletion
        // grants nothing here.
        foreach (var target in targets.Where(t => RiskInfo.IsSelectable(t.Risk)))
        {
            var @base = WinPath.Normalize(target.Path);
            switch (target.Shape)
            {
                case ShapeKind.Directory or ShapeKind.Contents or ShapeKind.File:
                    _rules.Add(new Rule(@base, Kind.Exact));
                    break;
                case ShapeKind.Children:
                    _rules.Add(new Rule(@base, Kind.Children));
                    break;
                case ShapeKind.Nested:
                    _rules.Add(new Rule(@base, Kind.Nested, target.NestedDepth, target.NestedLeaf));
                    break;
                case ShapeKind.Search:
                    foreach (var name in target.SearchNames)
                        _rules.Add(new Rule(@base, Kind.Suffix, Suffix: "\\" + WinPath.Normalize(name).Trim('\\')));
                    break;
                case ShapeKind.Inventory:
                {
                    // Only the Android inventories get rules: virtual devices one level down, system images three.
                    if (target.Inventory == InventoryKind.AndroidVirtualDevices)
                        _rules.Add(new Rule(@base, Kind.Children));
                    else if (target.Inventory == InventoryKind.AndroidSystemImages)
                        _rules.Add(new Rule(@base, Kind.Nested, 3));
                    break;
                }
            }
        }
    }

    /// <summary>Why a path may not be cleaned, or <c>null</c> when it may.</summary>
    public string? Rejection(string rawPath)
    {
        // Checks run cheapest and most structural first; each returns at the first failure, so
        // only one reason is ever reported.
        if (string.IsNullOrWhiteSpace(rawPath)) return "empty path";
        // UNC and device paths leave the local drive entirely; the guard only vouches for home paths.
        if (rawPath.StartsWith(@"\\", StringComparison.Ordinal) || rawPath.StartsWith("//", StringComparison.Ordinal))
            return "network or device paths are never cleaned";
        // Runs after the UNC check, so only local drive-rooted paths reach normalization.
        if (!WinPath.IsDriveRooted(rawPath)) return "not an absolute path";

        var path = WinPath.Normalize(rawPath);
        var parts = WinPath.Components(path);
        // Relative references would make a string comparison say "inside" while the OS resolves elsewhere.
        if (parts.Any(p => p is "." or "..")) return "contains a parent reference";
        // A colon inside an existing component is a stream or drive marker string code cannot see through;
        // drive-form paths already proved their colon in marker position by surviving normalization.
        if (parts.Skip(1).Any(p => p.Contains(':'))) return "contains a stream or drive marker";
        // Windows silently drops names ending in a dot or space, so a candidate like "Library." is not the
        // same string as its target, and normalization will not have shortened it for this guard.
        if (parts.Any(p => p.EndsWith('.') || p.EndsWith(' '))) return "has a name Windows would rewrite";

        // The home folder and anything directly in it are refused before rules are consulted,
        // whatever a rule says.
        if (WinPath.SameAs(path, _home)) return "the home folder itself";
        if (!WinPath.IsInside(path, _home)) return "outside the home folder";

        var rel = WinPath.RelativeComponents(path, _home);
        // A depth of at least two means a whole top-level home folder such as Downloads can never
        // be cleaned.
        if (rel.Length < 2) return "too close to the top of the home folder";

        // Matching runs on the normalized path, the same form the rule bases were built from.
        var matches = _rules.Where(r => r.Matches(path)).ToList();
        var explicitRule = matches.FirstOrDefault(r => r.IsExplicit);

        // Reserved home areas are refused unless an explicit rule grants the path; under AppData any
        // matching rule does.
        var top = rel[0];
        // Any top name starting with OneDrive counts as reserved, covering the suffixed folder
        // names beside plain OneDrive.
        var reserved = ProtectedTop.Contains(top) || top.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase);
        // AppData accepts any matching rule, suffix rules included; other reserved areas need an
        // explicit one.
        if (reserved && !(top.Equals("AppData", StringComparison.OrdinalIgnoreCase) ? matches.Count > 0 : explicitRule is not null))
            return $"inside {top}, which Ballast never deletes from";

        // A reserved component anywhere below the app-data level refuses a path even under an explicit grant,
        // measured from the enclosing rule rather than the home folder so item-level rules still reach their
        // own items while AppData/Roaming/.git can never ride AppData/Roaming rules.
        var measured = explicitRule is not null && WinPath.IsInside(path, explicitRule.Base)
            ? WinPath.RelativeComponents(path, explicitRule.Base) : rel;
        // Without an enclosing explicit rule the check runs from the home folder, so a suffix
        // match alone never excuses a .git or .ssh component.
        if (measured.FirstOrDefault(ForbiddenComponents.Contains) is { } forbidden)
            return $"inside {forbidden}, which Ballast never deletes from";

        // A path no rule matches is refused.
        if (matches.Count == 0) return "not a path Ballast knows how to clean";

        // Anything below the home folder that is itself a link or junction changes what a path string means.
        for (var cursor = path; WinPath.IsInside(cursor, _home); cursor = WinPath.Parent(cursor))
            if (_isLink(cursor)) return "passes through a link or junction";

        return null;
    }

    /// <summary>A target offers its risk unless its path falls outside the ownership grammar.</summary>
    public (Risk risk, string reason) Offer(Risk risk, string reason, string path)
    {
        // Only a selectable risk is downgraded; a target already report-only keeps its own reason.
        if (RiskInfo.IsSelectable(risk) && Rejection(path) is { } refusal)
            return (Risk.ReportOnly, KeptReason(refusal));
        return (risk, reason);
    }

    public static string KeptReason(string refusal)
    {
        // Turns "inside Documents, which Ballast never deletes from" into "Inside Documents.";
        // refusal strings are never empty, so text[0] exists.
        var text = refusal.Replace(", which Ballast never deletes from", "");
        return char.ToUpperInvariant(text[0]) + text[1..] + ".";
    }
}
