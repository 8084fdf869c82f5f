/*
 * Builds the catalogue of disk locations a cleanup scan may report or offer for deletion, each
 * described by one immutable record. The record carries where the target lives, which shape of
 * match applies, its risk and user-facing reason, and optional guards that hold it back. All
 * resolves every path from the KnownFolders it is given and returns the entries in totalling
 * order. Three private factories fill the common fields for the directory, children and search
 * shapes. Individual entries then add guards or change the group through with-expressions.
 */
namespace Ballast.Core;

/// <summary>One thing the scan may look at.</summary>
/// <remarks>
/// The scanner knows nothing about npm, Next.js or any other name –
/// a new rule is one entry in <see cref="All"/>.
/// </remarks>
public sealed record CleanupTarget
{
    /// <summary>
    /// Defaults to Caches, and the Dir factory never sets a group. Every Dir entry therefore lands
    /// in Caches unless a with-expression overrides it, as the Ollama, Cursor, VS Code, Codex
    /// history and Downloads entries do.
    /// </summary>
    public StorageGroup Group { get; init; } = StorageGroup.Caches;
    /// <summary>
    /// Category is not unique to a group: "Codex" appears under both Ai and Apps. HeldByOwningApp
    /// matches open things against this text, so renaming a category also changes which app holds
    /// that entry back.
    /// </summary>
    public required string Category { get; init; }
    /// <summary>
    /// Titles are not unique either. "Temp files" is used under App caches and under Codex, and
    /// "Device backups" appears twice with different paths, so a title alone cannot identify an
    /// entry.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// Shape decides which of the other fields matter. Search reads SearchNames, MaxDepth,
    /// GuardAgainstLiveProjects and RequiredSibling; Nested reads NestedDepth and NestedLeaf;
    /// Inventory reads Inventory. The property is required, so every entry must choose one.
    /// </summary>
    public required ShapeKind Shape { get; init; }

    /// <summary>Where it lives. For Search this is the root it looks under.</summary>
    public string Path { get; init; } = "";

    /// <summary>Folder names found for <see cref="ShapeKind.Search"/>.</summary>
    public IReadOnlyList<string> SearchNames { get; init; } = [];

    /// <summary>
    /// Only the Search factory sets this field. It defaults to 7, the Android build search passes
    /// 8, and the app web caches search passes 2. Entries of every other shape leave it at 0.
    /// </summary>
    public int MaxDepth { get; init; }

    /// <summary>
    /// For <see cref="ShapeKind.Nested"/> only: how many levels down the matched
    /// folders sit.
    /// </summary>
    public int NestedDepth { get; init; }
    /// <summary>
    /// Set only on the Codex task scratch entry, where it is "work" with NestedDepth 3. The LM
    /// Studio models entry, also Nested, leaves it null.
    /// </summary>
    public string NestedLeaf { get; init; }

    /// <summary>
    /// Only the two entries with ShapeKind.Inventory set this (emulators and system images). It
    /// stays null everywhere else.
    /// </summary>
    public InventoryKind? Inventory { get; init; }
    /// <summary>
    /// This catalogue uses four levels: Safe, Review, Caution and ReportOnly. The user's own data,
    /// such as chat histories, device backups, Downloads and Ollama models, is marked ReportOnly.
    /// </summary>
    public required Risk Risk { get; init; }
    /// <summary>
    /// Shown to the user. Each reason says what is lost and how it comes back, for example a
    /// refetch, a rebuild, or nothing at all.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Skip the target when the tree is still in use. Search roots only.
    /// </summary>
    public bool GuardAgainstLiveProjects { get; init; }

    /// <summary>
    /// Only offer <c>target</c> when this sits beside it as a file. Cargo writes
    /// <c>Cargo.toml</c> next to every <c>target</c> it owns, and lots of other
    /// projects use that name for something else entirely.
    /// </summary>
    public string RequiredSibling { get; init; }

    /// <summary>
    /// Folders to leave out of the total. Codex keeps <c>arg0</c> beside the
    /// leftovers it makes.
    /// </summary>
    public IReadOnlySet<string> ExcludedChildren { get; init; } = new HashSet<string>();

    /// <summary>
    /// Offer nothing until every child is this long since it was used. Codex
    /// rewrites its leftovers every refresh while a chat is open.
    /// </summary>
    public double? DormantAfterDays { get; init; }

    /// <summary>Never offer while any of these processes is running.</summary>
    public IReadOnlyList<string> HeldWhileRunning { get; init; } = [];

    /// <summary>Never offer while something whose name matches <see cref="Category"/> is open.</summary>
    public bool HeldByOwningApp { get; init; }

    /// <summary>Leave files newer than this alone, even without the app guards.</summary>
    public TimeSpan? MinimumAge { get; init; }

    /// <summary>Shared with the scanner, which needs to recognise a cache worth keeping.</summary>
    public static readonly IReadOnlyList<string> AppCacheNames =
        ["Cache", "Code Cache", "GPUCache", "CachedData",
         "CachedExtensionVSIXs", "DawnGraphiteCache", "DawnWebGPUCache", "ShaderCache"];

    /// <summary>
    /// The deletable set, in the order a scan totals it. <c>node_modules</c> is
    /// only appended when <paramref name="includeDependencies"/> is set.
    /// </summary>
    public static IReadOnlyList<CleanupTarget> All(KnownFolders f, bool includeDependencies = false)
    {
        // Read once because several paths below are joined onto home and the Android SDK folder.
        var home = f.Home;
        var androidSdk = f.AndroidSdk;

        // Entries run grouped by storage group: caches, then builds, devices, AI, apps and files.
        // For example, the Rust rule searches home up to depth 7 for folders named target, skips
        // trees still in use, and offers a match only when Cargo.toml sits beside it as a file.
        // The app web caches rule looks only 2 levels under RoamingAppData for the AppCacheNames
        // folders. It turns the live-project guard off and relies on HeldByOwningApp instead. Temp
        // uses the Contents shape with a one-day MinimumAge. The two Device backups entries cover
        // two different backup folder locations.
        var list = new List<CleanupTarget>
        {
            Dir("Package managers", "npm cache", WinPath.Join(f.LocalAppData, "npm-cache", "_cacache"), Risk.Safe,
                "Tarball cache. npm refetches anything it needs."),
            Dir("Package managers", "pnpm store", WinPath.Join(f.LocalAppData, "pnpm", "store"), Risk.Review,
                "Shared package store. Existing installs relink from it, so expect a refetch."),
            Dir("Package managers", "Yarn cache", WinPath.Join(f.LocalAppData, "Yarn", "Cache"), Risk.Safe,
                "Yarn refetches on the next install."),
            Dir("Package managers", "Bun cache", WinPath.Join(home, ".bun", "install", "cache"), Risk.Safe,
                "Bun refetches on the next install."),
            Dir("Package managers", "pip cache", WinPath.Join(f.LocalAppData, "pip", "cache"), Risk.Safe,
                "Wheel cache. pip refetches when needed."),
            Dir("Package managers", "uv cache", WinPath.Join(f.LocalAppData, "uv", "cache"), Risk.Safe,
                "uv refetches on the next sync."),
            Dir("Package managers", "Go build cache", WinPath.Join(f.LocalAppData, "go-build"), Risk.Safe,
                "Go rebuilds these objects on demand."),
            Dir("Package managers", "Go module downloads", WinPath.Join(home, "go", "pkg", "mod", "cache", "download"),
                Risk.Review, "Module zips. Re-downloaded on the next build."),
            Dir("Package managers", "Cargo registry cache", WinPath.Join(home, ".cargo", "registry", "cache"), Risk.Review,
                "Crate archives. Re-downloaded on the next build."),
            Dir("Package managers", "Gradle caches", WinPath.Join(home, ".gradle", "caches"), Risk.Review,
                "Re-downloaded and rebuilt on the next Gradle run.")
                with { HeldWhileRunning = ["GradleDaemon", "gradle-launcher"] },
            Dir("Package managers", "Maven repository", WinPath.Join(home, ".m2", "repository"), Risk.Review,
                "Re-downloaded on the next Maven build."),
            Dir("Package managers", "NuGet packages", WinPath.Join(home, ".nuget", "packages"), Risk.Review,
                "Restored again on the next dotnet build."),
            Dir("Package managers", "NuGet HTTP cache", WinPath.Join(f.LocalAppData, "NuGet", "v3-cache"), Risk.Safe,
                "Download cache. NuGet refetches what it needs."),
            Dir("Package managers", "Playwright browsers", WinPath.Join(f.LocalAppData, "ms-playwright"), Risk.Review,
                "Browser binaries. Reinstall with playwright install."),
            Dir("Package managers", "Puppeteer browsers", WinPath.Join(home, ".cache", "puppeteer"), Risk.Review,
                "Browser binaries. Re-downloaded on the next install."),

            Dir("Expo", "Android APK downloads", WinPath.Join(home, ".expo", "android-apk-cache"), Risk.Safe,
                "Expo Go APKs. Downloaded again when you open an emulator."),

            new() { Category = "App caches", Title = "Temp files", Shape = ShapeKind.Contents,
                Path = f.Temp, Risk = Risk.Safe, MinimumAge = TimeSpan.FromDays(1),
                Reason = "Leftovers from installers and apps. Only files older than a day, and anything in use is skipped." },
            Dir("App caches", "Crash dumps", WinPath.Join(f.LocalAppData, "CrashDumps"), Risk.Safe,
                "Memory dumps from apps that crashed. Only useful while chasing that crash."),
            Dir("App caches", "Error reports", WinPath.Join(f.LocalAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Risk.Safe, "Crash reports Windows already handled."),
            Dir("App caches", "DirectX shader cache", WinPath.Join(f.LocalAppData, "D3DSCache"), Risk.Safe,
                "Compiled shaders. Games and apps rebuild them on the next launch."),
            Dir("App caches", "NVIDIA shader cache", WinPath.Join(f.LocalAppData, "NVIDIA", "DXCache"), Risk.Safe,
                "Compiled shaders. Rebuilt on the next launch."),
            Search(StorageGroup.Caches, "App caches", "App web caches",
                f.RoamingAppData, AppCacheNames, Risk.Safe,
                "Browser engine caches inside desktop apps. Rebuilt the next time the app opens.",
                maxDepth: 2, guardProjects: false) with { HeldByOwningApp = true },

            Search(StorageGroup.Builds, "Next.js", "Next.js build", home, [".next"], Risk.Safe,
                "Build output and cache. Next.js recreates it on the next dev or build."),
            Search(StorageGroup.Builds, "Turborepo", "Turbo cache", home, [".turbo"], Risk.Safe,
                "Turborepo task cache. Rebuilt on the next run."),
            Search(StorageGroup.Builds, "Web", "Dev server cache", home,
                [".svelte-kit", ".vite", ".parcel-cache", ".nuxt", ".angular"], Risk.Safe,
                "Dev server caches. Rebuilt on the next start."),
            Search(StorageGroup.Builds, "Android", "Android build", home,
                ["android\\app\\build", "android\\app\\.cxx", "android\\.gradle", "android\\build"],
                Risk.Safe, "Gradle build output and native objects. The next build makes them again.", 8),
            Search(StorageGroup.Builds, "Rust", "Rust target", home, ["target"], Risk.Safe,
                "Cargo build output. The next cargo build makes it again.")
                with { RequiredSibling = "Cargo.toml" },

            new() { Group = StorageGroup.Devices, Category = "Android emulator", Title = "Emulators",
                Shape = ShapeKind.Inventory, Inventory = InventoryKind.AndroidVirtualDevices,
                Path = f.AndroidAvd, Risk = Risk.Caution,
                Reason = "An Android emulator with its installed apps and data." },
            new() { Group = StorageGroup.Devices, Category = "Android SDK", Title = "System images",
                Shape = ShapeKind.Inventory, Inventory = InventoryKind.AndroidSystemImages,
                Path = WinPath.Join(androidSdk, "system-images"), Risk = Risk.Review,
                Reason = "An emulator system image. Android Studio can download it again." },
            new() { Group = StorageGroup.Devices, Category = "Android SDK", Title = "NDK",
                Shape = ShapeKind.Children, Path = WinPath.Join(androidSdk, "ndk"), Risk = Risk.Caution,
                Reason = "A native toolchain. Projects pin a version in build.gradle, so check before removing." },

            Children(StorageGroup.Ai, "Codex", "Generated images", WinPath.Join(home, ".codex", "generated_images"), Risk.Review,
                "Images Codex made in a past thread.") with { DormantAfterDays = 7 },
            Children(StorageGroup.Ai, "Codex", "Visualizations", WinPath.Join(home, ".codex", "visualizations"), Risk.Review,
                "Charts and pages Codex made in a past thread.") with { DormantAfterDays = 7 },
            Children(StorageGroup.Ai, "Codex", "Temp files", WinPath.Join(home, ".codex", "tmp"), Risk.Review,
                "Scratch files from finished Codex tasks.")
                with { ExcludedChildren = new HashSet<string>(["arg0"], StringComparer.OrdinalIgnoreCase),
                       DormantAfterDays = 3 },
            new() { Group = StorageGroup.Ai, Category = "Codex", Title = "Task scratch",
                Shape = ShapeKind.Nested, Path = WinPath.Join(home, "Documents", "Codex"), NestedDepth = 3,
                NestedLeaf = "work", Risk = Risk.Review, DormantAfterDays = 7,
                Reason = "Working files from a Codex task. The task's outputs folder stays." },
            new() { Group = StorageGroup.Ai, Category = "LM Studio", Title = "Models",
                Shape = ShapeKind.Nested, Path = WinPath.Join(home, ".lmstudio", "models"), NestedDepth = 2,
                Risk = Risk.Caution, Reason = "A local model. Download it again in LM Studio if you need it.",
                HeldWhileRunning = ["\\LM Studio.exe"] },
            Dir("Ollama", "Ollama models", WinPath.Join(home, ".ollama", "models"), Risk.ReportOnly,
                "Remove models with ollama rm so Ollama's index stays right.") with { Group = StorageGroup.Ai },

            Dir("Cursor", "Cursor state", WinPath.Join(f.RoamingAppData, "Cursor", "User", "globalStorage"), Risk.ReportOnly,
                "Cursor's chat and agent history. Deleting it wipes that history.")
                with { Group = StorageGroup.Apps },
            Dir("VS Code", "VS Code state", WinPath.Join(f.RoamingAppData, "Code", "User", "globalStorage"), Risk.ReportOnly,
                "Extension state for VS Code.") with { Group = StorageGroup.Apps },
            Dir("Codex", "Codex history", WinPath.Join(home, ".codex", "sessions"), Risk.ReportOnly,
                "Your past Codex conversations.") with { Group = StorageGroup.Apps },
            Children(StorageGroup.Apps, "Backups", "Device backups",
                WinPath.Join(f.RoamingAppData, "Apple Computer", "MobileSync", "Backup"), Risk.ReportOnly,
                "Local iPhone and iPad backups. Cannot be recovered from Apple."),
            Children(StorageGroup.Apps, "Backups", "Device backups",
                WinPath.Join(home, "Apple", "MobileSync", "Backup"), Risk.ReportOnly,
                "Local iPhone and iPad backups. Cannot be recovered from Apple."),

            new() { Group = StorageGroup.Files, Category = "Recycle Bin", Title = "Recycle Bin",
                Shape = ShapeKind.RecycleBin, Path = "::RecycleBin", Risk = Risk.Caution,
                Reason = "Emptying this is final. Check it first." },
            Dir("Downloads", "Downloads", WinPath.Join(home, "Downloads"), Risk.ReportOnly,
                "Your own files. Shown so you know what the space is for.") with { Group = StorageGroup.Files },
        };

        // Appended after every other entry, so node_modules is totalled last. It goes in the
        // Dependencies group at Review risk, with the Search defaults of depth 7 and the
        // live-project guard on.
        if (includeDependencies)
            list.Add(Search(StorageGroup.Dependencies, "node_modules", "node_modules", home,
                ["node_modules"], Risk.Review,
                "Installed packages. Run your package manager's install before that project runs again."));

        // Each call builds a new list from the folders passed in, so different KnownFolders give
        // different paths for the same rules.
        return list;
    }

    /// <summary>
    /// Produces a Directory-shaped entry with Group left at Caches, MaxDepth 0 and no guards.
    /// Callers add guards afterwards through with-expressions, as the Gradle entry does with
    /// HeldWhileRunning.
    /// </summary>
    private static CleanupTarget Dir(string category, string title, string path, Risk risk, string reason) => new()
    {
        Category = category, Title = title, Shape = ShapeKind.Directory,
        Path = path, Risk = risk, Reason = reason,
    };

    /// <summary>
    /// Unlike Dir, this factory takes the group explicitly. The Codex children entries then add
    /// DormantAfterDays, and one also adds ExcludedChildren with a case-insensitive set, so a
    /// folder named "ARG0" is left out of the total as well.
    /// </summary>
    private static CleanupTarget Children(StorageGroup group, string category, string title,
        string path, Risk risk, string reason) => new()
    {
        Group = group, Category = category, Title = title, Shape = ShapeKind.Children,
        Path = path, Risk = risk, Reason = reason,
    };

    /// <summary>
    /// The root is stored in Path, with depth 7 and the live-project guard on unless the caller
    /// overrides them. The Android build rule passes 8 positionally as maxDepth. Names may span
    /// several levels, such as "android\\app\\build", rather than a single folder name.
    /// </summary>
    private static CleanupTarget Search(StorageGroup group, string category, string title, string root,
        IReadOnlyList<string> names, Risk risk, string reason, int maxDepth = 7, bool guardProjects = true) => new()
    {
        Group = group, Category = category, Title = title, Shape = ShapeKind.Search,
        Path = root, SearchNames = names, MaxDepth = maxDepth, Risk = risk, Reason = reason,
        GuardAgainstLiveProjects = guardProjects,
    };
}
