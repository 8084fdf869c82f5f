namespace Ballast.Core;

/// <summary>
/// Groups are decided by what the executable <em>is</em>, not what it is called.
///
/// A name is the wrong question on both ends. Chrome's renderers are forty identically named
/// <c>chrome.exe</c> processes, and some of them are the only copy of a logged-in cloud identity,
/// so a name asks whether <em>a</em> Chrome window survives and closes the account along with the
/// renderer pegging the CPU. A <c>python.exe</c> are processes nobody launched, and closing them
/// because "python is running" is exactly the over-grouping a memory tool exists not to do.
/// </summary>
public static class Grouping
{
    /// <summary>
    /// Windows process names are case-insensitive, so every set below matches "LSASS" and "lsass"
    /// alike.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Processes the user cannot meaningfully quit, whatever their pressure.
    ///
    /// Deliberately small. This is a veto a user cannot lift, so it holds only the names that
    /// are unambiguous. <c>vmmem</c> is not here: a hypervisor and its hosted virtual machines
    /// are one system, and Resource Saver's own rules say quit it — but it still holds live
    /// machines, so it is not essential in the veto sense.
    /// </summary>
    public static readonly IReadOnlySet<string> Essential = new HashSet<string>(NameComparer)
    {
        // Kernel and session: closing any of these precipitates a restart.
        "System", "Idle", "Registry", "Secure System", "Memory Compression",
        "smss", "csrss", "wininit", "winlogon", "services", "lsass", "LsaIso", "svchost",
        "fontdrvhost", "dwm", "explorer", "sihost", "ctfmon", "taskhostw", "RuntimeBroker",
        "SearchHost", "SearchIndexer", "StartMenuExperienceHost", "ShellExperienceHost",
        "ShellHost", "TextInputHost",
        // Security: closing these removes protection.
        "MsMpEng", "NisSrv", "SecurityHealthService", "SecurityHealthSystray", "spoolsv",
        "audiodg", "conhost", "dllhost", "WmiPrvSE", "WUDFHost", "SgrmBroker",
        "LockApp", "Widgets", "WidgetService", "smartscreen", "UserOOBEBroker",
        "ApplicationFrameHost", "SystemSettings",
        // Ourselves.
        "Ballast",
    };

    /// <summary>
    /// Never offered on their own: they hold live state (a VM, a container engine), and the
    /// assist refuses them at runtime too.
    /// </summary>
    public static readonly IReadOnlySet<string> HoldsLiveState = new HashSet<string>(NameComparer)
    {
        "vmmem", "vmmemWSL", "vmwp", "vmware-vmx", "VirtualBoxVM", "VBoxHeadless",
        "qemu-system-x86_64", "qemu-system-aarch64",
        "Docker Desktop", "com.docker.backend", "com.docker.build", "wslservice",
    };

    /// <summary>
    /// Managed by Resource Saver's own criteria, which the assist preserves verbatim.
    ///
    /// Deliberately outcome-level rather than per-process: the known culprits — a search host
    /// that re-enumerates the filesystem for an hour, an installer sitting mid-uninstall — are
    /// not an admission that these names are useless. For ordinary pressure an energetic search
    /// host costs little RAM and does real work; a strained system wants it gone. Only the
    /// outcome predicates act on it.
    /// </summary>
    public static readonly IReadOnlySet<string> Transient = new HashSet<string>(NameComparer)
    {
        "SearchProtocolHost", "SearchFilterHost", "TiWorker", "TrustedInstaller",
        "MoUsoCoreWorker", "CompatTelRunner", "msiexec",
        "clangd", "cl", "link", "MSBuild", "VBCSCompiler",
    };

    /// <summary>
    /// Settable so the windows-directory veto follows the real install location; every later
    /// IsUnderWindows check reads the current value.
    /// </summary>
    public static string WindowsDirectory { get; set; } = "C:\\Windows";

    /// <summary>
    /// Either test alone vetoes: a renamed binary under the windows directory is essential even if
    /// its name is not listed.
    /// </summary>
    public static bool IsEssential(AppGroup group) =>
        Essential.Contains(group.ProcessName) || IsUnderWindows(group.ExecutablePath);

    /// <summary>
    /// A missing path is not treated as under Windows here; Build marks pathless processes
    /// system-owned separately.
    /// </summary>
    public static bool IsUnderWindows(string? path) =>
        path is not null && WinPath.IsInside(path, WindowsDirectory);

    /// <summary>
    /// Folds a list of raw processes into groups, one per application, ordered by memory
    /// descending — the order the user is shown and therefore the order proposals follow.
    ///
    /// <paramref name="describe"/> turns an executable path into the name the user recognises.
    /// Most applications say nothing about themselves and the process name is then exactly what
    /// the user meant; the ones that do are named for what they are, not for the file inside.
    /// </summary>
    public static IReadOnlyList<AppGroup> Build(
        IEnumerable<RawProcess> processes,
        IReadOnlyDictionary<int, WindowPresence> windows,
        int? foregroundPid,
        Func<string, string> describe,
        DateTime now)
    {
        // Keys are paths or image names, compared case-insensitively, so "C:\App\a.exe" and
        // "c:\app\A.EXE" land in one bucket.
        var byIdentity = new Dictionary<string, Bucket>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in processes)
        {
            // A process with no working set is almost always a handle we could not query, and
            // closing it because it looks promising would be a decision made without the facts.
            if (p.MemoryBytes == 0) continue;

            // Without a readable path, processes fall back to grouping by image name, so every
            // unreadable "python.exe" shares one bucket.
            var identity = p.ExecutablePath ?? p.ImageName;

            if (!byIdentity.TryGetValue(identity, out var bucket))
            {
                // The first process seen fixes the bucket's stem; later members with the same path
                // but a differently cased name keep that first spelling.
                bucket = new Bucket(StemOf(p.ImageName), p.ExecutablePath);
                byIdentity[identity] = bucket;
            }
            bucket.Pids.Add(p.Pid);
            bucket.Processes.Add(new ProcessRef(p.Pid, p.StartedAt));
            // Unsigned sum; the total is what closing every member would return, e.g. three
            // renderers of 200, 150 and 50 MB give 400 MB.
            bucket.Memory += p.MemoryBytes;
            bucket.Cpu += p.CpuPercent;
            // One approximate member makes the whole total approximate.
            bucket.Approximate |= p.MemoryIsApproximate;
            // One member in session 0, without a path, or under the windows directory marks the
            // whole group system-owned, and CanQuit then stays false.
            bucket.SystemOwned |= p.SessionId == 0 || p.ExecutablePath is null || IsUnderWindows(p.ExecutablePath);
            // Started begins at DateTime.MaxValue, so the first member always replaces it.
            if (p.StartedAt < bucket.Started) bucket.Started = p.StartedAt;

            // Only windowed members vote on minimization; a group with no window keeps
            // AllMinimized true but is not reported hidden.
            if (windows.TryGetValue(p.Pid, out var presence) && presence.HasWindow)
            {
                bucket.HasWindow = true;
                // A whole application hides together: one window left open keeps it in view.
                bucket.AllMinimized &= presence.AllMinimized;
            }
            // A single foreground pid makes its whole group frontmost.
            if (foregroundPid is { } fg && fg == p.Pid) bucket.Frontmost = true;
        }

        return byIdentity.Select(pair =>
        {
            var b = pair.Value;
            // Pathless groups skip describe entirely and are named by their stem.
            var name = b.Path is { } path ? describe(path) : null;
            return new AppGroup
            {
                Id = pair.Key.ToLowerInvariant(),
                Name = string.IsNullOrWhiteSpace(name) ? b.Stem : name,
                ProcessName = b.Stem,
                ExecutablePath = b.Path,
                Pids = b.Pids.OrderBy(pid => pid).ToArray(),
                Processes = b.Processes.OrderBy(p => p.Pid).ToArray(),
                MemoryBytes = b.Memory,
                CpuPercent = b.Cpu,
                IsApproximate = b.Approximate,
                IsSystemOwned = b.SystemOwned,
                IsRunningApp = b.HasWindow,
                IsFrontmost = b.Frontmost,
                IsHidden = b.HasWindow && b.AllMinimized,
                StartedAt = b.Started == DateTime.MaxValue ? now : b.Started,
            };
        }).OrderByDescending(g => g.MemoryBytes).ToArray();
    }

    /// <summary>Private transient state, folded into an <see cref="AppGroup"/>.</summary>
    private sealed class Bucket(string stem, string? path)
    {
        public string Stem { get; } = stem;
        public string? Path { get; } = path;
        public List<int> Pids { get; } = new();
        public List<ProcessRef> Processes { get; } = new();
        public ulong Memory;
        public double Cpu;
        public bool Approximate;
        public bool SystemOwned;
        public bool HasWindow;
        /// <summary>
        /// Starts true so the &amp;= fold means "every windowed member is minimized"; one open
        /// window clears it.
        /// </summary>
        public bool AllMinimized = true;
        public bool Frontmost;
        /// <summary>
        /// Sentinel meaning no start time seen yet; any real start replaces it.
        /// </summary>
        public DateTime Started = DateTime.MaxValue;
    }

    /// <summary>Process names are spoken without their extension everywhere in this code.</summary>
    public static string StemOf(string imageName) =>
        imageName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? imageName[..^4]
            : imageName;
}
