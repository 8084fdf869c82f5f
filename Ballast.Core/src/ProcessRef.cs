namespace Ballast.Core;

/// <summary>
/// A process by identity — its ID together with when it started.
///
/// Ids are recycled, so a bare pid is not proof of identity: a stale reading and a freshly
/// started process can share one. Every acting path carries the start time and rechecks it.
/// </summary>
public readonly record struct ProcessRef(int Pid, DateTime StartedAtUtc);
