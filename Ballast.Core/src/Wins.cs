/*
 * Wins tallies the memory and disk handed back, and how many quits and cleans did it, as an
 * immutable record where each addition returns a new copy. Ledger keeps the pressure journal, disk
 * history and wins as JSON files in one folder. Each load builds a fresh store from its file, and
 * each save writes that store's list or record back under the same file name. A missing or
 * unreadable file loads as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ballast.Core;

/// <summary>
///     Everything Ballast has ever handed back: memory from making way, and disk from cleanups.
/// </summary>
public sealed record Wins
{
    public ulong MemoryBytes { get; init; }

    public ulong DiskBytes { get; init; }

    public int Quits { get; init; }

    public int Cleans { get; init; }

    /// <summary>
    /// Set by the first AddQuit or AddClean and kept from then on.
    /// </summary>
    public DateTime? Since { get; init; }

    public bool IsEmpty => MemoryBytes == 0 && DiskBytes == 0 && Quits == 0 && Cleans == 0;

    /// <summary>
    /// A negative app count adds no quits, but the freed bytes are still added; for example, apps =
    /// -2 leaves Quits unchanged.
    /// </summary>
    public Wins AddQuit(ulong freed, int apps, DateTime now) =>
        this with
        {
            Quits = Quits + Math.Max(apps, 0),
            MemoryBytes = MemoryBytes + freed,
            Since = Since ?? now
        };

    /// <summary>
    /// A zero-byte clean returns this same instance, so it neither counts as a clean nor sets
    /// Since.
    /// </summary>
    public Wins AddClean(ulong freed, DateTime now) =>
        freed == 0
            ? this
            : this with { Cleans = Cleans + 1, DiskBytes = DiskBytes + freed, Since = Since ?? now };
}

/// <summary>
///     The durable stores Ballast keeps: what the machine has been under, how its disk has
///     filled, and what it has ever handed back.
/// </summary>
public sealed class Ledger
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public Ledger(string folder) => Folder = folder;

    public string Folder { get; }

    T? Load<T>(string name) where T : class
    {
        try
        {
            var path = Path.Combine(Folder, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            // Unreadable or malformed files are treated like missing ones, so callers start from
            // an empty store.
            return null;
        }
    }

    void Save<T>(string name, T value)
    {
        // If writing the temp file fails, the error is swallowed and the previous file stays in
        // place.
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, name);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            File.Move(tmp, path, overwrite: true); // never leave the file half-written
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public PressureJournal Journal() => new(Load<List<PressureEpisode>>("pressure-journal.json"));

    public void Save(PressureJournal journal) => Save("pressure-journal.json", journal.Episodes);

    public DiskHistory DiskHistory() => new(Load<List<DiskReading>>("disk-history.json"));

    public void Save(DiskHistory history) => Save("disk-history.json", history.Samples);

    public Wins Wins() => Load<Wins>("wins.json") ?? new Wins();

    public void Save(Wins wins) => Save("wins.json", wins);
}
