using System.Management;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ballast.Core;

namespace Ballast.UI;

/// <summary>A label/value pair with its own color, for pressure panels.</summary>
public sealed record LegendItem(Brush Brush, string Label, string Value);

/// <summary>One figure for the vitals panel.</summary>
public sealed record Vital(string Label, string Value, Brush Brush);

public sealed class AdviceItem : Observable
{
    private readonly MonitorViewModel _monitor;
    private Advice _advice;

    public AdviceItem(Advice advice, MonitorViewModel monitor)
    {
        _monitor = monitor;
        // The lambda reads _advice when it runs, so the command acts on whatever Update stored
        // last, not the advice it was built with.
        Act = new Command(() => monitor.Act(_advice));
        Update(advice);
    }

    public string Id => _advice.Id;
    public string Headline => _advice.Headline;
    public string Detail => _advice.Detail;
    public Brush SeverityBrush => Palette.Severity(_advice.Severity);
    public bool HasAction => _advice.Kind != AdviceKind.None;

    public bool IsBusy
    {
        get
        {
            string? name = _advice.QuitName;
            // Busy is tracked by name, so advice with no QuitName never shows as busy.
            return name != null && _monitor.IsBusy(name);
        }
    }

    public bool ShowAction => HasAction && !IsBusy;

    public string ActionText => _advice.Kind switch
    {
        AdviceKind.Restart => "Restart",
        AdviceKind.OpenStorage => "Storage",
        _ => "Quit",
    };

    public Brush ActionBrush => _advice.Kind switch
    {
        AdviceKind.Restart => Palette.Warning,
        AdviceKind.OpenStorage => Palette.AppMemory,
        _ => Palette.Critical,
    };

    public Brush ActionFill => Palette.Tint((SolidColorBrush)ActionBrush, 36);

    public Command Act { get; }

    public void Update(Advice advice)
    {
        _advice = advice;
        // An empty property name tells bindings every property may have changed, so all derived
        // values are read again.
        Raise("");
    }

    /// <summary>For the tick: the buttons draw busy from context, so one
    /// signal covers it.</summary>
    public void Refresh() => Raise("");
}

public sealed class GroupItem : Observable
{
    private readonly MonitorViewModel _monitor;
    private AppGroup _group;
    private double _share;

    public GroupItem(AppGroup group, double share, MonitorViewModel monitor)
    {
        _monitor = monitor;
        // Commands read _group when they run, so after Update they act on the new group without
        // being rebuilt.
        Quit = new Command(() => monitor.QuitAsync(_group.Name, _group.Processes),
            _ => CanQuit);
        Restart = new Command(
            () => monitor.RestartAsync(_group.Name, _group.Processes,
                _group.ExecutablePath),
            _ => CanRestart && !IsBusy);
        ToggleIgnored = new Command(() =>
            monitor.SetIgnored(_group.Name, !IsIgnored));
        OpenLocation = new Command(() => SystemShell.Reveal(_group.ExecutablePath),
            _ => _group.ExecutablePath != null);
        CopyIds = new Command(() => SystemShell.Copy(
            string.Join(" ", _group.Pids)));
        Update(group, share);
    }

    public string Id => _group.Id;
    public string Name => _group.Name;
    public ImageSource? Icon => IconCache.For(_group.ExecutablePath);
    public bool CanQuit => _group.CanQuit && !IsBusy;
    public bool CanRestart => _group.CanQuit && _group.IsRunningApp
        && _group.ExecutablePath != null
        && !Grouping.HoldsLiveState.Contains(_group.ProcessName);
    public bool IsSystem => Grouping.IsEssential(_group);
    public bool IsBusy => _monitor.IsBusy(_group.Name);
    public bool IsIgnored => _monitor.Settings.IsIgnored(_group.Name);
    public string IgnoreText => IsIgnored
        ? "Suggest quitting again" : "Never suggest quitting";
    public string MemoryText => Fmt.Bytes(_group.MemoryBytes);
    public double Share => _share;
    public IReadOnlyList<MeterSegment> ShareSegments =>
        [new MeterSegment(Palette.Tint(Palette.AppMemory, 176), _share)];

    /// <summary>Zero for most of the time: a row that says "0% CPU" on every idle
    /// process teaches the reader to ignore the label.</summary>
    public bool ShowCpu => _group.CpuPercent >= 15;
    public string CpuText => $"{_group.CpuPercent:0}% CPU";
    public Brush CpuBrush => _group.CpuPercent >= 90 ? Palette.Warning
        : Palette.Neutral;

    public string QuitLabel => "Quit " + _group.Name;
    public string RestartLabel => "Restart " + _group.Name;
    public bool HasLocation => _group.ExecutablePath != null;

    public Command Quit { get; }
    public Command Restart { get; }
    public Command ToggleIgnored { get; }
    public Command OpenLocation { get; }
    public Command CopyIds { get; }

    /// <summary>Null unless a rate has been measured recently and is worth
    /// naming: +0 MB/min on a flat line says less than its absence. The
    /// threshold is 20 MB/min—below that the number is noise with decimals.</summary>
    public string? GrowthText
    {
        get
        {
            if (_monitor.GrowthRate(_group.Id) is not { } rate
                || rate * 60 < 20_971_520)
            {
                return null;
            }
            return "+" + Fmt.Rate(rate);
        }
    }

    public string? Subtitle
    {
        get
        {
            var parts = new List<string>();
            if (_group.ProcessCount > 1)
            {
                parts.Add(Fmt.Plural(_group.ProcessCount, "process", "processes"));
            }
            if (_group.IsApproximate)
            {
                parts.Add("working set");
            }
            if (IsIgnored)
            {
                parts.Add("never suggested");
            }
            // Null rather than an empty string when nothing applies, so the subtitle can be
            // hidden.
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    public void Update(AppGroup group, double share)
    {
        _group = group;
        _share = share;
        Raise("");
    }

    /// <summary>For the tick: process-tool enrichment sets a field and raises
    /// nothing, and the button states draw busy from context. One empty raise
    /// lets bindings pull what is now true.</summary>
    public void Refresh() => Raise("");
}
