/*
 * Pins down the memory side of Core: how a sample grades pressure, how processes become app
 * groups, what Advisor suggests, when HeadsUpPolicy shows or withdraws a heads-up, how the
 * pressure journal merges episodes across a save and reload, and how battery readings are formed.
 * Every time is an offset from one fixed UTC instant.
 */
using Ballast.Core;

namespace Ballast.Core.Tests;

public class MemoryTests
{
    private const ulong GB = 1024UL * 1024 * 1024;
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Total and commit are fixed (32 GB total, 10 of 40 GB committed), so only available memory
    /// and the low-memory signal vary unless a test overrides them.
    /// </summary>
    private static MemorySample Sample(ulong availableGb, bool lowSignal = false) => new()
    {
        TotalBytes = 32 * GB, AvailableBytes = availableGb * GB,
        CommitBytes = 10 * GB, CommitLimitBytes = 40 * GB, LowMemorySignaled = lowSignal,
    };

    [Fact]
    public void Pressure_is_graded_from_available_memory_commit_and_the_low_memory_signal()
    {
        // 16 GB free is Normal, 3 GB is Warning and 1 GB is Critical. The low-memory signal alone
        // gives Critical, a commit of 35 of 40 GB alone gives Warning, and an all-default sample
        // reads Normal.
        Assert.Equal(Pressure.Normal, Sample(16).Pressure);
        Assert.Equal(Pressure.Warning, Sample(3).Pressure);
        Assert.Equal(Pressure.Critical, Sample(1).Pressure);
        Assert.Equal(Pressure.Critical, Sample(16, lowSignal: true).Pressure);
        Assert.Equal(Pressure.Warning, (Sample(16) with { CommitBytes = 35 * GB }).Pressure);
        Assert.Equal(Pressure.Normal, new MemorySample().Pressure);
    }

    /// <summary>
    /// StartedAt is pid hours before Now, so a higher pid started earlier.
    /// </summary>
    private static RawProcess Process(int pid, string image, string? path, ulong bytes, int session = 1) => new()
    {
        Pid = pid, ImageName = image, ExecutablePath = path, MemoryBytes = bytes, SessionId = session,
        StartedAt = Now.AddHours(-pid),
    };

    [Fact]
    public void Processes_group_by_executable_and_windows_mark_running_and_hidden_apps()
    {
        // The two processes sharing one executable form one group and the zero-byte process is
        // dropped, leaving two groups. The 4 GB session-0 service comes first.
        var groups = Grouping.Build(
            [
                Process(10, "chrome.exe", @"C:\Program Files\Chrome\chrome.exe", 2 * GB),
                Process(11, "chrome.exe", @"C:\Program Files\Chrome\chrome.exe", 1 * GB),
                Process(12, "svchost.exe", @"C:\Windows\System32\svchost.exe", 4 * GB, session: 0),
                Process(13, "idle.exe", @"C:\Tools\idle.exe", 0),
            ],
            new Dictionary<int, WindowPresence> { [10] = new(true, true) },
            foregroundPid: null,
            describe: path => path.Contains("Chrome") ? "Google Chrome" : "",
            Now);

        Assert.Equal(2, groups.Count);
        var svchost = groups[0];
        Assert.True(svchost.IsSystemOwned);
        Assert.False(svchost.CanQuit);
        var chrome = groups[1];
        Assert.Equal("Google Chrome", chrome.Name);
        // Pid 10's window entry marks the group as running and hidden. StartedAt is pid 11's
        // start, the earlier of the two.
        Assert.Equal([10, 11], chrome.Pids);
        Assert.Equal(3 * GB, chrome.MemoryBytes);
        Assert.True(chrome.IsRunningApp && chrome.IsHidden && chrome.CanQuit);
        Assert.Equal(Now.AddHours(-11), chrome.StartedAt);
    }

    /// <summary>
    /// A group that cannot be quit has no executable path and is system owned. Id is the
    /// lower-cased name, which the quit: advice ids reuse.
    /// </summary>
    private static AppGroup Group(string name, ulong bytes, bool canQuit = true, bool frontmost = false) => new()
    {
        Id = name.ToLowerInvariant(), Name = name, ProcessName = name,
        ExecutablePath = canQuit ? $@"C:\Apps\{name}.exe" : null, IsSystemOwned = !canQuit,
        Pids = [1], Processes = [new ProcessRef(1, Now)], MemoryBytes = bytes, IsRunningApp = true,
        IsFrontmost = frontmost,
    };

    [Fact]
    public void Advice_names_the_pressure_the_disk_and_the_apps_worth_quitting()
    {
        var input = new AdvisorInput
        {
            Memory = Sample(3),
            Disk = new DiskSample(500 * GB, 5 * GB),
            Groups = [Group("Slack", 8 * GB), Group("Search", 7 * GB, canQuit: false), Group("Small", GB / 4)],
            ReclaimableStorage = 12 * GB,
        };

        var advice = Advisor.Advise(input, new Settings(), Now);

        // Critical disk advice comes first, then pressure, then the 8 GB and 7 GB groups; the 256
        // MB group gets nothing. The system-owned group is still named, but with kind None and no
        // app target.
        Assert.Equal(["disk", "pressure", "quit:slack", "quit:search"], advice.Select(a => a.Id));
        Assert.Equal(AdviceKind.OpenStorage, advice[0].Kind);
        Assert.Equal(Severity.Critical, advice[0].Severity);
        var slack = advice[2];
        Assert.Equal(AdviceKind.Quit, slack.Kind);
        Assert.True(slack.IsAppTarget);
        var service = advice[3];
        Assert.Equal(AdviceKind.None, service.Kind);
        Assert.False(service.IsAppTarget);
    }

    [Fact]
    public void Advice_skips_the_frontmost_app_and_ignored_apps_unless_memory_is_critical()
    {
        var settings = new Settings { IgnoredApps = ["Ignored"] };
        var groups = new[] { Group("Editor", 8 * GB, frontmost: true), Group("Ignored", 9 * GB) };

        var calm = Advisor.Advise(new AdvisorInput { Memory = Sample(16), Groups = groups }, settings, Now);
        var critical = Advisor.Advise(new AdvisorInput { Memory = Sample(1), Groups = groups }, settings, Now);

        // Calm memory gives nothing. At Critical the frontmost Editor is suggested, but the
        // ignored app stays out.
        Assert.Empty(calm);
        Assert.Equal(["pressure", "quit:editor"], critical.Select(a => a.Id));
    }

    [Fact]
    public void Heads_up_waits_for_two_strained_samples_and_recovers_after_two_calm_ones()
    {
        var policy = new HeadsUpPolicy();
        // A single Warning sample shows nothing; the second shows the heads-up. Recovery likewise
        // takes two calm samples.
        Assert.Equal(HeadsUpDecision.None, policy.Observe(Pressure.Warning, false, Now));
        Assert.Equal(HeadsUpDecision.Present, policy.Observe(Pressure.Warning, false, Now.AddSeconds(5)));
        Assert.Equal(HeadsUpDecision.None, policy.Observe(Pressure.Normal, true, Now.AddSeconds(10)));
        Assert.Equal(HeadsUpDecision.Recover, policy.Observe(Pressure.Normal, true, Now.AddSeconds(15)));
    }

    [Fact]
    public void Heads_up_holds_during_cooldown_and_snooze_but_not_for_an_escalation()
    {
        var policy = new HeadsUpPolicy();
        // Critical shows on its first sample. After Dismissed, Critical a minute later is held
        // back, but without a dismissal a rise from Warning to Critical shows again.
        Assert.Equal(HeadsUpDecision.Present, policy.Observe(Pressure.Critical, false, Now));
        policy.Dismissed(Pressure.Warning, Now);
        Assert.Equal(HeadsUpDecision.None, policy.Observe(Pressure.Critical, false, Now.AddMinutes(1)));

        var escalating = new HeadsUpPolicy();
        escalating.Observe(Pressure.Warning, false, Now);
        escalating.Observe(Pressure.Warning, false, Now);
        Assert.Equal(HeadsUpDecision.Present, escalating.Observe(Pressure.Critical, false, Now.AddMinutes(1)));

        var snoozed = new HeadsUpPolicy();
        snoozed.Snooze(TimeSpan.FromHours(1), Now);
        Assert.Equal(HeadsUpDecision.None, snoozed.Observe(Pressure.Critical, false, Now.AddMinutes(59)));
        Assert.Equal(HeadsUpDecision.Present, snoozed.Observe(Pressure.Critical, false, Now.AddMinutes(61)));
    }

    [Fact]
    public void Pressure_record_merges_close_episodes_and_survives_the_ledger()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ballast-ledger-" + Guid.NewGuid());
        try
        {
            var ledger = new Ledger(folder);
            var journal = ledger.Journal();
            Culprit[] chrome = [new("Chrome", @"C:\Chrome\chrome.exe", 4 * GB)];
            // Warning at 0, calm at +5 min and Critical at +6 min merge into one episode from 0 to
            // +10 min. The episode left open at +1 h adds no time after CloseDangling, so Total is
            // 10 minutes, Count is 2 and Critical is 1.
            Assert.True(journal.Observe(Pressure.Warning, 0.9, chrome, Now));
            Assert.True(journal.Observe(Pressure.Normal, 0.5, [], Now.AddMinutes(5)));
            Assert.True(journal.Observe(Pressure.Critical, 0.97, chrome, Now.AddMinutes(6)));
            journal.Observe(Pressure.Normal, 0.5, [], Now.AddMinutes(10));
            journal.Observe(Pressure.Warning, 0.9, chrome, Now.AddHours(1));
            ledger.Save(journal);

            var reloaded = new Ledger(folder).Journal();
            reloaded.CloseDangling();
            var summary = reloaded.Summary(Now.AddHours(-1), Now.AddHours(2));

            Assert.NotNull(summary);
            Assert.Equal(2, summary.Count);
            Assert.Equal(1, summary.Critical);
            Assert.Equal(TimeSpan.FromMinutes(10), summary.Total);
            Assert.Equal("Chrome", summary.UsualSuspect);
            // A window with no episodes gives null, not an empty summary.
            Assert.Null(reloaded.Summary(Now.AddHours(3), Now.AddHours(4)));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Battery_status_decodes_and_no_battery_reads_as_none()
    {
        // A life of -1 seconds gives no remaining minutes, and 7200 seconds gives 120. Flag values
        // 128 and 255 give no reading.
        var charging = BatteryReading.FromPowerStatus(acLine: 1, flag: 8, percent: 60, lifeSeconds: -1);
        var draining = BatteryReading.FromPowerStatus(acLine: 0, flag: 1, percent: 80, lifeSeconds: 7200);

        Assert.Equal(BatteryState.Charging, charging!.State);
        Assert.Null(charging.MinutesRemaining);
        Assert.Equal(BatteryState.OnBattery, draining!.State);
        Assert.Equal(120, draining.MinutesRemaining);
        Assert.Equal(BatteryState.Full, BatteryReading.FromPowerStatus(1, 0, 100, 0)!.State);
        Assert.Null(BatteryReading.FromPowerStatus(1, 128, 0, 0));
        Assert.Null(BatteryReading.FromPowerStatus(1, 255, 50, 0));
        // Health is full-charge capacity over design capacity: 30000 / 40000 = 75 %.
        Assert.Equal(75, (draining with { FullChargeMilliwattHours = 30000, DesignMilliwattHours = 40000 }).HealthPercent);
    }
}
