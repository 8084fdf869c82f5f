namespace Ballast.Core;

/// <summary>One process's resident memory, captured for the record.</summary>
/// <param name="Bytes">Private working set at the moment recorded — dirty pages only, and what a kill would free.</param>
public sealed record Culprit(string Name, string ExecutablePath, ulong Bytes);
