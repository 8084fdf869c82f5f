using System.Text.Json.Serialization;

namespace Ballast.Core;

/// <summary>How the tray glyph renders the memory load.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<TrayStyle>))]
public enum TrayStyle { Gauge, Graph, Percent }

/// <summary>
/// Values are distinct bits, so the numbers are fixed and a reorder must not renumber them.
/// </summary>
public enum Pressure { Normal = 1, Warning = 2, Critical = 4 }

public enum BatteryState
{
    Charging,
    Full,
    PluggedIn,
    OnBattery,
}

public enum Severity { Info, Warning, Critical }

public enum HeadsUpDecision
{
    None,
    Present,
    Recover,
}

/// <summary>What a toast button can do.</summary>
public enum AdviceKind
{
    None,
    Quit,
    Restart,
    OpenStorage,
}
