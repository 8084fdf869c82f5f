namespace Ballast.Core;

/// <summary>
/// A snapshot of one scan stage, handed to whoever is rendering it. <c>Total</c> is 0 when the stage is indeterminate;
/// surfaces should then show just the stage name. ("Discovering manager caches" is one such stage - it is a CPU-parallel
/// spread, not a fixed-size count, so its Total is legitimately 0.)
/// </summary>
public readonly record struct ScanProgress(string Stage, int Completed, int Total);
