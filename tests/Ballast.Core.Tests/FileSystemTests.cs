/*
 * Exercises the Core file-system code against real files in a fresh temporary folder: the home
 * scan and pruning, the recycling guard, the folder peek, size and age measurement, project
 * detection for caches, and the emulator inventory. Each test instance creates its own folder and
 * deletes it in Dispose.
 */
using Ballast.Core;

namespace Ballast.Core.Tests;

public sealed class FileSystemTests : IDisposable
{
    private static readonly DateTime Now = DateTime.UtcNow;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ballast-fs-" + Guid.NewGuid());

    public FileSystemTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Sizes the file with SetLength instead of writing data, can backdate its write time, and
    /// returns the full path.
    /// </summary>
    private string Write(string relative, long bytes, DateTime? touched = null)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var stream = File.Create(path)) stream.SetLength(bytes);
        if (touched is { } when) File.SetLastWriteTimeUtc(path, when);
        return path;
    }

    [Fact]
    public void Home_map_keeps_large_folders_folds_the_rest_and_lists_large_files()
    {
        Write("Videos/movie.mkv", 250_000_000);
        Write("Projects/a/data.bin", 60_000_000);
        Write("Projects/b/small.txt", 1_000);
        Write("notes.txt", 10);

        var counters = new ScanCounters();
        // 250,000,000 + 60,000,000 + 1,000 + 10 = 310,001,010 bytes. Videos and Projects stay as
        // named children, the one small root entry folds into an unnamed IsOther child, and only
        // the movie is listed as large.
        var result = DiskAnalyzer.Scan(_root, counters);

        Assert.NotNull(result);
        var root = result.Root;
        Assert.Equal(310_001_010UL, root.Size);
        Assert.Equal(["Videos", "Projects", ""], root.Children.Select(c => c.Name));
        Assert.True(root.Children[2].IsOther);
        Assert.Equal(1, root.Children[2].Other);
        Assert.Equal(Path.Combine(_root, "Videos", "movie.mkv"), result.Large.Single().Path);
        Assert.Equal((4L, 310_001_010UL), (counters.Snapshot().Files, counters.Snapshot().Bytes));

        // Segments match regardless of case. Removing Projects\a takes off 60,000,000 bytes and
        // leaves 250,001,010, while a path that matches nothing leaves the root unchanged.
        var (pruned, removed) = DiskAnalyzer.Remove(root, ["projects", "a"]);
        Assert.Equal(60_000_000UL, removed);
        Assert.Equal(250_001_010UL, pruned.Size);
        Assert.Equal(root, DiskAnalyzer.Remove(root, ["", "x"]).Node);

        // After Cancel, Scan returns null with these counters; it also returns null for a folder
        // that does not exist.
        counters.Cancel();
        Assert.Null(DiskAnalyzer.Scan(_root, counters));
        Assert.Null(DiskAnalyzer.Scan(Path.Combine(_root, "missing"), new ScanCounters()));
    }

    [Fact]
    public void Recycling_is_refused_for_essential_folders_links_and_paths_outside_home()
    {
        const string home = @"C:\Users\me";
        // A stub that reports every path as an existing directory.
        FileAttributes? Folder(string _) => FileAttributes.Directory;

        Assert.Null(RecycleGuard.Refusal(@"C:\Users\me\Videos\old", home, Folder));
        Assert.Equal("Documents is an essential folder", RecycleGuard.Refusal(@"C:\Users\me\Documents", home, Folder));
        // meow shares the text prefix of me but is another folder, so the home check must respect
        // the separator.
        Assert.Equal("Outside your user folder", RecycleGuard.Refusal(@"C:\Users\meow\x", home, Folder));
        Assert.Equal("Unsafe path", RecycleGuard.Refusal(@"C:\Users\me\a\..\..\x", home, Folder));
        Assert.Equal(@"AppData\Local\Microsoft holds app and system data",
            RecycleGuard.Refusal(@"C:\Users\me\AppData\Local\Microsoft", home, Folder));
        // A reparse point is refused as a link, and a null attribute lookup is refused as already
        // gone.
        Assert.Equal("It is a link", RecycleGuard.Refusal(@"C:\Users\me\x\y", home, _ => FileAttributes.ReparsePoint));
        Assert.Equal("It is already gone", RecycleGuard.Refusal(@"C:\Users\me\x\y", home, _ => null));
    }

    [Fact]
    public void Content_peek_lists_the_largest_entries_and_the_newest_images()
    {
        Write("big/inner.bin", 5_000);
        Write("medium.bin", 3_000);
        Write("shots/2024/old.png", 10, Now.AddDays(-9));
        Write("shots/new.jpg", 10, Now.AddDays(-1));
        Write(".hidden/secret.png", 10);

        // With limit 2, big (5,000 bytes nested) and medium.bin are listed. shots (20 bytes) and
        // .hidden (10 bytes) form the remainder of 2 entries and 30 bytes. Images are found
        // recursively, newest first, with none taken from .hidden.
        var peek = ContentPeek.Load(_root, limit: 2);

        Assert.Equal(["big", "medium.bin"], peek.Entries.Select(e => e.Name));
        Assert.Equal(5_000UL, peek.Entries[0].SizeBytes);
        Assert.Equal(2, peek.HiddenCount);
        Assert.Equal(30UL, peek.HiddenBytes);
        Assert.Equal(["new.jpg", "old.png"], peek.Images.Select(Path.GetFileName));
        Assert.Same(ContentPeek.Empty, ContentPeek.Load(Path.Combine(_root, "missing")));
    }

    [Fact]
    public void Folders_are_measured_without_following_links_and_emptied_only_by_age()
    {
        Write("temp/old.log", 100, Now.AddDays(-3));
        Write("temp/fresh.log", 200, Now);
        Write("temp/olddir/a.bin", 300, Now.AddDays(-5));
        Write("temp/mixeddir/a.bin", 400, Now.AddDays(-5));
        Write("temp/mixeddir/b.bin", 500, Now);
        Write("outside/huge.bin", 1_000_000);
        var temp = Path.Combine(_root, "temp");
        // Writing a.bin refreshed olddir's own write time, so the time is set back afterwards.
        Directory.SetLastWriteTimeUtc(Path.Combine(temp, "olddir"), Now.AddDays(-5));
        File.CreateSymbolicLink(Path.Combine(temp, "link"), Path.Combine(_root, "outside"));

        // 100 + 200 + 300 + 400 + 500 = 1,500 bytes; the linked folder's million bytes are not
        // counted.
        Assert.Equal(1_500UL, DirectoryMeasure.Size(temp, CancellationToken.None));
        Assert.True(DirectoryMeasure.LastTouched(temp) >= Now);
        Assert.Null(DirectoryMeasure.LastTouched(Path.Combine(_root, "missing")));
        // With a one-day cutoff, only old.log and olddir qualify. fresh.log is new, and mixeddir,
        // which holds the fresh b.bin, is left out.
        var old = DirectoryMeasure.ContentsOlderThan(temp, TimeSpan.FromDays(1), Now, CancellationToken.None)
            .OrderBy(e => e.Path).ToList();
        Assert.Equal([("old.log", false, 100UL), ("olddir", true, 300UL)],
            old.Select(e => (Path.GetFileName(e.Path), e.IsDirectory, e.SizeBytes)));
        Assert.Throws<OperationCanceledException>(() => DirectoryMeasure.Size(temp, new CancellationToken(true)));
    }

    [Fact]
    public void A_cache_belongs_to_the_nearest_project_below_home_which_is_active_when_recently_changed()
    {
        Write("src/web/package.json", 10, Now.AddDays(-30));
        Write("src/web/app/.next/cache.bin", 10);
        Write("src/web/app/page.tsx", 10, Now.AddDays(-30));
        Write("src/api/Cargo.toml", 10, Now.AddDays(-30));
        Write("src/api/main.rs", 10, Now.AddDays(-2));
        Write("package.json", 10);
        // The writes refreshed these folders' times, so they are set back to match the 30-day-old
        // files.
        Directory.SetLastWriteTimeUtc(Path.Combine(_root, "src", "web"), Now.AddDays(-30));
        Directory.SetLastWriteTimeUtc(Path.Combine(_root, "src", "web", "app"), Now.AddDays(-30));
        var activity = new ProjectActivity(_root, 10, Now);
        var web = Path.Combine(_root, "src", "web");

        // .next belongs to src\web, the nearest folder with a marker; the package.json at home
        // does not claim it. api is active through main.rs, changed two days ago. web is not
        // active, because apart from the cache its files are 30 days old.
        Assert.Equal(web, activity.Root(Path.Combine(web, "app", ".next")));
        Assert.Null(activity.Root(Path.Combine(_root, "src", "lonely", "target")));
        Assert.False(activity.IsActive(web));
        Assert.True(activity.IsActive(Path.Combine(_root, "src", "api")));
    }

    [Fact]
    public void Emulators_name_their_system_image_and_images_know_their_users()
    {
        var avd = Path.Combine(_root, "avd");
        var sdk = Path.Combine(_root, "sdk");
        // Gone.ini points to an .avd folder that never exists, and Single shows that it is left
        // out.
        File.WriteAllText(Write("avd/Pixel_7_API_34.ini", 0), $"avd.ini.encoding=UTF-8\npath={Path.Combine(avd, "Pixel_7_API_34.avd")}\n");
        File.WriteAllText(Write("avd/Pixel_7_API_34.avd/config.ini", 0), "image.sysdir.1=system-images\\android-34\\google_apis\\x86_64\\\n");
        File.WriteAllText(Write("avd/Gone.ini", 0), $"path={Path.Combine(avd, "Gone.avd")}\n");
        Write("sdk/system-images/android-34/google_apis/x86_64/system.img", 10);
        Write("sdk/system-images/android-30/default/x86/system.img", 10);

        var device = DeviceInventory.VirtualDevices(avd).Single();
        var images = DeviceInventory.SystemImages(sdk).Order().ToList();
        var users = DeviceInventory.ImageUsers(images, [device]);

        Assert.Equal(Path.Combine(avd, "Pixel_7_API_34.ini"), device.Ini);
        // The trailing backslash of image.sysdir.1 is dropped.
        Assert.Equal(@"system-images\android-34\google_apis\x86_64", device.SystemImage);
        Assert.Equal([@"system-images\android-30\default\x86", @"system-images\android-34\google_apis\x86_64"], images);
        // Only the android-34 image has a user; android-30 gets no entry.
        Assert.Equal(["Pixel_7_API_34"], users.Single().Value);
        Assert.Equal(@"system-images\android-34\google_apis\x86_64", users.Single().Key);
        Assert.Equal("Pixel 7 API 34", DeviceInventory.DisplayName(device.Name));
        Assert.Equal("API 34 · google apis · x86_64", DeviceInventory.ImageTitle(images[1]));
        Assert.Equal("a, b and c", DeviceInventory.Names(["a", "b", "c"]));
        Assert.Equal("a", DeviceInventory.Names(["a"]));
    }
}
