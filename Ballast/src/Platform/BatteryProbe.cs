namespace Ballast.Platform;

using System.Management;
using Ballast.Core;

/// <summary>The battery as Windows reports it: the power status, plus what the battery driver publishes through WMI.</summary>
internal static class BatteryProbe
{
    /// <summary>The driver's figures change slowly and WMI is slow to ask, so they are read at most once a minute.</summary>
    private static readonly TimeSpan DetailsAge = TimeSpan.FromMinutes(1);
    private static DateTime _detailsAt = DateTime.MinValue;
    private static Details _details = new(null, null, null, null, null);

    /// <summary>Null on a machine without a battery, or when Windows can't say.</summary>
    public static BatteryReading? Read()
    {
        if (!Native.GetSystemPowerStatus(out var status)) return null;
        var reading = BatteryReading.FromPowerStatus(
            status.ACLineStatus, status.BatteryFlag, status.BatteryLifePercent, status.BatteryLifeTime);
        if (reading is null) return null;

        if (DateTime.UtcNow - _detailsAt > DetailsAge)
        {
            _details = ReadDetails();
            _detailsAt = DateTime.UtcNow;
        }
        return reading with
        {
            CycleCount = _details.Cycles,
            FullChargeMilliwattHours = _details.FullCharge,
            DesignMilliwattHours = _details.Design,
            Watts = _details.Watts,
            Volts = _details.Volts,
        };
    }

    private sealed record Details(int? Cycles, int? FullCharge, int? Design, double? Watts, double? Volts);

    private static Details ReadDetails()
    {
        int? cycles = Number("BatteryCycleCount", "CycleCount");
        int? full = Number("BatteryFullChargedCapacity", "FullChargedCapacity");
        int? design = Number("BatteryStaticData", "DesignedCapacity");
        // The rates are milliwatts and the voltage millivolts; a battery reports one rate at a time.
        int? charge = Number("BatteryStatus", "ChargeRate");
        int? discharge = Number("BatteryStatus", "DischargeRate");
        int? millivolts = Number("BatteryStatus", "Voltage");
        int? milliwatts = discharge is > 0 ? discharge : charge is > 0 ? charge : null;
        return new Details(cycles, full, design, milliwatts / 1000.0, millivolts / 1000.0);
    }

    /// <summary>The first non-zero value of a property in the root\WMI battery class, or null.</summary>
    private static int? Number(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", $"SELECT {property} FROM {className}");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    if (item[property] is { } value && Convert.ToInt64(value) is > 0 and <= int.MaxValue and var number)
                        return (int)number;
                }
            }
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException
                                      or System.Runtime.InteropServices.COMException or InvalidCastException or FormatException) { }
        return null;
    }
}
