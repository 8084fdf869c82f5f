/*
 * Pairs a StorageSort value with the label shown for it.
 */
using Ballast.Core;
using static Ballast.Core.Fmt;

namespace Ballast.UI;

public sealed record SortOption(StorageSort Value, string Label);
