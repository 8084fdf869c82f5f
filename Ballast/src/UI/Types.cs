using System.Windows.Media;

namespace Ballast.UI;

/// <summary>The panes of the panel window, in the order its tabs show them.</summary>
public enum Pane { Memory, Storage, Apps, Analyze, Battery, Settings }

/// <summary>How a toast reads: a plain note, something that worked, something that didn't.</summary>
public enum ToastTone { Neutral, Good, Bad }

/// <summary>What the first-run window was answered with.</summary>
public enum SetupChoice { RunOnce, Installed }

/// <summary>One pressure episode in the record, worded for its row.</summary>
public sealed record EpisodeItem(DateTime Start, string When, string Duration, string Level, Brush LevelBrush, string Suspects);

/// <summary>An app that is never suggested, with the button that takes it off the list.</summary>
public sealed record IgnoredItem(string Name, Command Remove);

/// <summary>A line of the storage manager's list: a section heading or a finding.</summary>
public interface IStorageEntry
{
    string Key { get; }
    bool IsHeader { get; }
    string Title { get; }
    string AccessibleName { get; }
}
