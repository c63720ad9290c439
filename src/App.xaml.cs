using System.IO;
using System.Windows;
using PedsBuilder.Services;

namespace PedsBuilder;

public partial class App : Application
{
    /// <summary>Console window for the command-line diagnostic commands.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool AllocConsole();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length >= 1 && e.Args[0] == "--ui-crash-test") { UiCrashTest(); return; }

        // && binds tighter than ||. The first group of commands needs only the switch itself, and
        // the second needs at least one argument after it, because each of those reads e.Args[1].
        if (e.Args.Length >= 1 && e.Args[0] is "--test-build" or "--test-pack" or "--api-test" or "--dry-build" or "--license-test"
            || e.Args.Length >= 2 && e.Args[0] is "--rpf-dump" or "--rpf-cat" or "--dlclist" or "--harvest" or "--test-patch" or "--legacy-map" or "--build-pack" or "--test-resource" or "--check-installed" or "--make-test-packs" or "--make-unit-zips" or "--harvest-folder" or "--roundtrip" or "--ped-sizes" or "--rsc-check")
        {
            // -1 attaches to the parent process's console when launched from a terminal. A console
            // of its own is opened only when there is no parent console, for example when started
            // from Explorer.
            if (!AttachConsole(-1)) AllocConsole();

            // Mirror console output to a file too — if the console window closes early you can still
            // read the full log.
            string logPath = Path.Combine(AppContext.BaseDirectory, "NATIJA.txt");
            StreamWriter? log = null;
            // If the log file can't be opened (locked, or a read-only folder), output stays on the
            // console alone, and log stays null for the Dispose below.
            try
            {
                log = new StreamWriter(logPath, false) { AutoFlush = true };
                Console.SetOut(new TeeWriter(Console.Out, log));
            }
            catch { }

            try
            {
                // The final else branch is --rpf-cat, the one remaining command in the list above.
                // Any other switch never gets this far.
                if (e.Args[0] == "--rpf-dump") DumpRpf(e.Args[1]);
                else if (e.Args[0] == "--dlclist") DlcListCmd(e.Args[1], e.Args.Length > 2 ? e.Args[2] : "check");
                else if (e.Args[0] == "--test-patch") TestPatch(e.Args[1]);
                else if (e.Args[0] == "--test-build") TestBuild();
                else if (e.Args[0] == "--test-resource") TestResource(e.Args[1]);
                else if (e.Args[0] == "--test-pack") TestPack(e.Args.Length > 1 ? e.Args[1] : "");
                else if (e.Args[0] == "--check-installed") CheckInstalled(e.Args[1]);
                else if (e.Args[0] == "--make-test-packs") MakeTestPacks(e.Args[1]);
                else if (e.Args[0] == "--make-unit-zips") MakeUnitZips(e.Args[1]);
                else if (e.Args[0] == "--roundtrip") RoundTrip(e.Args[1]);
                else if (e.Args[0] == "--legacy-map") LegacyMap(e.Args[1]);
                else if (e.Args[0] == "--ped-sizes") PedSizes(e.Args[1]);
                else if (e.Args[0] == "--rsc-check") RscCheck(e.Args[1]);
                else if (e.Args[0] == "--build-pack") BuildPack(e.Args[1], e.Args[2], e.Args.Length > 3 && e.Args[3] == "nometa");
                else if (e.Args[0] == "--harvest-folder")
                    HarvestFolder(e.Args[1], e.Args.Length > 2 ? e.Args[2] : Path.Combine(AppContext.BaseDirectory, "harvest"));
                else if (e.Args[0] == "--harvest")
                    Harvest(e.Args[1], e.Args.Length > 2 ? e.Args[2] : Path.Combine(AppContext.BaseDirectory, "harvest"));
                else if (e.Args[0] == "--api-test")
                    Task.Run(ApiTest).GetAwaiter().GetResult();
                else if (e.Args[0] == "--license-test")
                    LicenseTest();
                else if (e.Args[0] == "--dry-build")
                    Task.Run(() => DryBuild(e.Args.Length > 1 ? e.Args[1].Trim() : "")).GetAwaiter().GetResult();
                else CatRpf(e.Args[1], e.Args.Length > 2 ? e.Args[2] : "");
            }
            catch (Exception ex) { Console.WriteLine("ERROR: " + ex.Message); }

            Console.WriteLine($"\n(ye sab {logPath} mein bhi likha hai)");
            // This is disposed only after the last line is written, so the closing message also
            // reaches the file.
            log?.Dispose();
            // Command runs end here without ever creating a window, and Shutdown stops the process
            // returning to the message loop.
            Shutdown();
            return;
        }

        // This is installed only for the windowed app. Command runs report their own errors on the
        // console instead.
        InstallCrashLog();
        new MainWindow().Show();
    }

    /// <summary>
    /// Writes anything that blows up mid-flight to crash.log instead of disappearing.
    /// The window can vanish and we'd never know why without this.
    /// </summary>
    private void InstallCrashLog()
    {
        string path = Path.Combine(AppPaths.Root, "crash.log");

        void Write(string where, object? err)
        {
            try
            {
                // The folder may not exist yet on first run. Any failure while logging is
                // swallowed, so a crash handler can never throw a second exception.
                AppPaths.EnsureCreated();
                File.AppendAllText(path, $"\n===== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  {where}\n{err}\n");
            }
            catch { }
        }

        this.DispatcherUnhandledException += (_, ev) =>
        {
            Write("UI", ev.Exception);
            // Marking it handled keeps the dispatcher alive. Without this, WPF would end the
            // process after this handler returns.
            ev.Handled = true;   // keep running — one ped failing shouldn't kill the app
            MessageBox.Show(
                "Something went wrong, but the app is still running.\n\n" + ev.Exception.Message +
                "\n\nDetails saved to:\n" + path,
                "SyteLor", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        // A background-thread exception can't be marked handled, so the process still ends. This
        // only makes sure the cause is written down first.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, ev) => Write("background", ev.ExceptionObject);

        // SetObserved stops an unobserved faulted task from being escalated once it is logged.
        TaskScheduler.UnobservedTaskException += (_, ev) => { Write("task", ev.Exception); ev.SetObserved(); };
    }

    /// <summary>
    /// Builds the full UI from fake data and performs every interaction, reporting each step
    /// as OK or CRASH — so rendering and behaviour can be checked from a terminal. Writes to
    /// both console and NATIJA-UI.txt next to the exe so the output can be fetched back even
    /// if the console window closes.
    /// </summary>
    private void UiCrashTest()
    {
        if (!AttachConsole(-1)) AllocConsole();
        string logPath = Path.Combine(AppContext.BaseDirectory, "NATIJA-UI.txt");
        var log = new StreamWriter(logPath, false) { AutoFlush = true };
        Console.SetOut(new TeeWriter(Console.Out, log));

        this.DispatcherUnhandledException += (_, ev) =>
        {
            Console.WriteLine("UNHANDLED: " + ev.Exception);
            ev.Handled = true;
        };

        // Each pass queues a ContextIdle callback and runs a nested frame until it fires. Anything
        // queued at higher priority, such as layout, Loaded and data binding, runs first. Three
        // passes catch work that queues more work.
        void Pump()
        {
            // Drain the queue down to ContextIdle so Loaded fires and every handler has
            // actually touched the visual tree before we inspect it.
            for (int i = 0; i < 3; i++)
            {
                var f = new System.Windows.Threading.DispatcherFrame();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ContextIdle, (Action)(() => f.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(f);
            }
        }

        void Step(string what, Action a)
        {
            // Pump runs inside the try, so an exception raised by a deferred handler is reported
            // against the step that caused it.
            try { a(); Pump(); Console.WriteLine("OK    " + what); }
            catch (Exception e) { Console.WriteLine("CRASH " + what + "\n" + e); }
        }

        // Two libraries, so there's something for the library dropdown to switch between.
        var manifest = new Services.Api.Manifest { SchemaVersion = 1, DeviceUnlocked = true };
        foreach (var (id, name, n) in new[] { ("marvel", "Marvel", 4), ("dc", "DC", 3) })
        {
            var lib = new Services.Api.PedLibrary { Id = id, Name = name };
            for (int i = 0; i < n; i++)
            {
                lib.Peds.Add(new Services.Api.ManifestPed
                {
                    Id = $"{id}-{i}", Name = $"{name} Ped {i}", ModelName = $"melrania_{id}_{i}", Version = "1.0.0",
                    SizeBytes = 1_048_576,
                    Url = "https://example.invalid/x.zip",
                    // Row 0 locked without a thumbnail, row 1 tagged NEW with a host that doesn't exist,
                    // row 2 a thumbnail that 404s, row 3 one that isn't a URL at all.
                    Locked    = i == 0,
                    TagLabel  = i == 1 ? "NEW" : "",
                    Thumbnail = i switch { 1 => "https://thumbnail.invalid/nahi-hai.png", 2 => "https://sytelor.example/does-not-exist-404.png", 3 => "not even a url", _ => "" }
                });
            }
            manifest.Libraries.Add(lib);
        }

        var w = new MainWindow();
        w.Show();

        Step("load fake catalogue", () => w.LoadFakeCatalogue(manifest));
        Step("select all",          w.FakeSelectAll);
        Step("clear",               w.FakeClear);
        Step("dropdown open",       () => w.FakeOpenLibraryDropdown(true));
        Step("dropdown close",      () => w.FakeOpenLibraryDropdown(false));
        Step("library -> 1",        () => w.FakePickLibrary(1));
        Step("library -> 2",        () => w.FakePickLibrary(2));
        Step("library -> 0",        () => w.FakePickLibrary(0));
        Step("search 'ped 2'",      () => w.FakeSearch("ped 2"));
        Step("search 'zzz'",        () => w.FakeSearch("zzz"));
        Step("search ''",           () => w.FakeSearch(""));
        Step("clear again",         w.FakeClear);

        Step("dialog open",         () => w.FakeDialog("3 peds installed", "Start GTA 5, then press F7 in game to open your peds menu."));
        Step("dialog close",        w.FakeDialogClose);

        // Full gate — separate window, with the device not unlocked.
        var locked = new MainWindow();
        locked.Show();
        manifest.DeviceUnlocked = false;
        Step("gate: load locked",     () => locked.LoadFakeCatalogue(manifest));
        // This step fails if the gate is hidden or the build button is enabled while the device is
        // locked.
        Step("gate: dikh rahi hai?",  () => { if (!locked.FakeGateShowing) throw new Exception("KeyGate nazar nahi aayi"); if (locked.FakeBuildEnabled) throw new Exception("Build button khula hai — band hona chahiye tha"); });
        Step("gate: unlock ke baad peds", () => { locked.FakeReveal(); if (locked.FakeGateShowing) throw new Exception("KeyGate abhi tak dikh rahi hai"); });
        locked.Close();

        Console.WriteLine($"\n(ye sab {logPath} mein bhi hai)");
        log.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Writes a licence record, reads it back and checks the round trip, the decoy entries,
    /// tampering, the on-disk form, a foreign record and the script DLLs embedded in the exe.
    /// </summary>
    private static void LicenseTest()
    {
        Console.WriteLine();
        var peds = new[]
        {
            new SyteLorPeds.LicensedPed { ModelName = "p4c81f7a", DisplayName = "Test Hero A", LegacyModel = "SupermanBvS" },
            new SyteLorPeds.LicensedPed { ModelName = "p9e26b3d", DisplayName = "Test | Hero B" },   // '|' must survive anyway
        };

        // The record is written for a fixed device id and user id, and the comparisons below check
        // for exactly those values.
        string text = SyteLorPeds.License.Write("ee92be438411759e91a9498e4c1d9ed4", 123, "abc123", peds);
        Console.WriteLine("LIKHA GAYA:");
        foreach (var l in text.TrimEnd().Split('\n')) Console.WriteLine("    " + l);

        // Load has to read back what Write just produced. A null result means the record can't be
        // read by the same build that wrote it.
        var lic = SyteLorPeds.License.Load();
        if (lic == null) { Console.WriteLine("\nFAIL: apna hi likha hua parh nahi saka"); return; }

        Console.WriteLine();
        Console.WriteLine($"PARHA GAYA:    device={lic.DeviceId}  user={lic.UserId}  build={lic.BuildId}");
        foreach (var p in lic.Peds) Console.WriteLine($"    {p.ModelName,-12} {p.DisplayName,-16} purana: {(p.LegacyModel.Length > 0 ? p.LegacyModel : "-")}");

        // The second ped's display name goes in with a '|' and is expected to come back as '/'.
        // The legacy model is expected as an empty string when none was given.
        bool same = lic.DeviceId == "ee92be438411759e91a9498e4c1d9ed4" && lic.UserId == 123
                    && lic.Peds.Count == 2 && lic.Peds[0].ModelName == "p4c81f7a"
                    && lic.Peds[0].LegacyModel == "SupermanBvS" && lic.Peds[1].LegacyModel == ""
                    && lic.Peds[1].DisplayName == "Test / Hero B";   // the pipe comes back as a slash
        Console.WriteLine(same ? "ROUND TRIP    ok" : "ROUND TRIP    FAIL");

        // Decoy entries ("x=" lines) are written, but none of them may come back as a ped.
        int fake = text.Split('\n').Count(l => l.StartsWith("x=", StringComparison.Ordinal));
        Console.WriteLine(fake > 0 && lic.Peds.Count == 2
            ? $"FARZI         ok — {fake} farzi entries likhi gayin, ek bhi parhi nahi gayi"
            : "FARZI         FAIL");

        // Tampered record must not load — the whole point of signing it.
        string tampered = text.Replace("d=ee92", "d=ff92");
        Console.WriteLine(SyteLorPeds.License.Parse(tampered) == null ? "TAMPER        ok — badla hua record reject ho gaya" : "TAMPER        FAIL — badla hua record qabool ho gaya!");

        // The file on disk must show neither ped names nor the header in plain text.
        string onDisk = File.Exists(SyteLorPeds.License.FilePath) ? File.ReadAllText(SyteLorPeds.License.FilePath) : "";
        Console.WriteLine(onDisk.Length > 0 && !onDisk.Contains("Test Hero A") && !onDisk.Contains("p4c81f7a") && !onDisk.Contains("LTGPEDS2")
            ? "CHHUPA        ok — file par na ped ke naam, na header" : "CHHUPA        FAIL — file par saaf data para hai!");

        // And a record that isn't ours must not open here.
        Console.WriteLine(SyteLorPeds.License.Parse(System.Convert.ToBase64String(new byte[64])) == null
            ? "DOOSRA PC     ok — kisi aur chaabi ka record nahi khulta" : "DOOSRA PC     FAIL");

        { var hw = SyteLorPeds.HardwareId.Current();
          Console.WriteLine(hw.Length > 0
              ? "HARDWARE      is machine ka nishan " + hw + " — chaabi isi se banti hai"
              : "HARDWARE      MachineGuid nahi mila — is PC par hardware ki pabandi nahi"); }

        Console.WriteLine();
        Console.WriteLine("registry:  HKCU\\Software\\SyteLor\\Peds");
        Console.WriteLine("file:      " + SyteLorPeds.License.FilePath);

        // The plugin DLLs travel inside the exe. Make sure they're really there and say how
        // big — a build that lost them would install a menu that does nothing, with no error.
        Console.WriteLine();
        Console.WriteLine(Services.Peds.GameScript.Available
            ? "SCRIPT        ok — dono DLL exe ke andar mil gayin"
            : "SCRIPT        FAIL — DLLs embed nahi huin!");
        if (Services.Peds.GameScript.Available)
        {
            // This is a throwaway folder under temp, deleted again after the file sizes are
            // listed.
            string work = Path.Combine(Path.GetTempPath(), "melrania-script-test");
            try
            {
                var r = Services.Peds.GameScript.Install(work);
                foreach (var f in Directory.GetFiles(Path.Combine(work, "scripts")))
                    Console.WriteLine($"    {Path.GetFileName(f),-24} {new FileInfo(f).Length,8:N0} bytes");
                Console.WriteLine($"    ({r} file(s) likhi gayin)");
                Directory.Delete(work, true);
            }
            catch (Exception ex) { Console.WriteLine("    install FAIL: " + ex.Message); }
        }
    }

    /// <summary>
    /// One build, end to end — manifest, rebuild check, key, download, unit zips, build, reopen
    /// with our own reader. Every stage prints as it goes, so if it stops we know exactly where,
    /// and it never copies anything into the game folder. What it doesn't do is install into
    /// the GTA folder or register in dlclist.xml.
    /// </summary>
    private static async System.Threading.Tasks.Task DryBuild(string key)
    {
        Console.WriteLine();
        var c = Services.SyteLorConfig.Load();
        // The command stops before any network call when the local config isn't ready, and prints
        // the reason it gives.
        if (!c.Ready) { Console.WriteLine("AUTH: " + c.Problem); return; }
        Console.WriteLine("AUTH ok        " + c.Email + "   device " + c.DeviceId);

        using var api = new Services.Api.SyteLorApi(c);

        var manifest = await api.GetManifestAsync();
        var peds = manifest.AllPeds.ToList();
        Console.WriteLine($"MANIFEST ok    {peds.Count} ped(s) published");
        // With nothing published there is nothing to download or build, so the run ends here.
        if (peds.Count == 0) { Console.WriteLine("Koi ped published nahi — pehle admin se publish karein."); return; }
        foreach (var p in peds)
            Console.WriteLine($"     {p.Name,-16} {p.ModelName,-12} v{p.Version,-8} {p.SizeBytes,12:N0} b {(p.IsStreamed ? "streamed" : "")}");

        // The installed list is empty, so the server treats this as a first build of every
        // published ped.
        var rec = await api.RebuildCheckAsync(Array.Empty<Services.Peds.InstalledPed>(), peds.Select(p => p.Id));
        Console.WriteLine($"REBUILD-CHECK  keyRequired={rec.KeyRequired}  reason={rec.Reason}" +
                          (rec.NewPeds.Count > 0 ? "  new=" + string.Join(",", rec.NewPeds) : ""));

        string reservation = "";
        if (key.Length > 0)
        {
            var res = await api.ValidateKeyAsync(key);
            reservation = res.Reservation;
            // ExpiresIn is divided by 60 in whole numbers, so 150 prints as 2 minutes.
            Console.WriteLine($"KEY ok         reserved, {res.ExpiresIn / 60} minute ke liye");
        }
        else if (rec.KeyRequired) Console.WriteLine("KEY            koi key nahi di gayi — asli build yahan ruk jati");

        using (var dl = new Services.Api.PedDownloader())
        {
            string last = "";
            var progress = new Progress<Services.Api.DownloadProgress>(p =>
            {
                var s = $"{p.PedName} {p.Fraction * 100:N0}%";
                // Progress reports repeat the same rounded percentage many times. Only a change in
                // the text is printed, so 41.2% and 41.4% produce a single "41%" line.
                if (s == last) return;
                last = s;
                Console.WriteLine("     downloading  " + s);
            });
            // The downloader is disposed as soon as everything is cached. Later steps read from
            // the cache, not from the network.
            await dl.DownloadAllAsync(peds, progress);
        }
        Console.WriteLine("DOWNLOAD ok    saari files cache mein hain aur SHA-256 mel kha gaya");

        var units = Services.Peds.PedUnitZip.LoadAll(peds);
        foreach (var u in units) Console.WriteLine($"     {u.Ped.ModelName,-12} {u.Assets.Count} file(s)  {u.Assets.Values.Sum(b => (long)b.Length),12:N0} b");

        // The pack is built in memory and only written next to the exe, never into a game folder.
        byte[] rpf = Services.Peds.DlcPack.Build(units);
        string outPath = Path.Combine(AppContext.BaseDirectory, "DRY-BUILD-dlc.rpf");
        File.WriteAllBytes(outPath, rpf);
        Console.WriteLine($"BUILD ok       {rpf.Length:N0} bytes -> {outPath}");

        // Reopening with the project's own reader proves the bytes just written parse back. The
        // nested peds.rpf is listed only when it exists.
        using (var reopened = Services.Rpf.RpfReader.Open(outPath))
        {
            foreach (var e in reopened.Entries) Console.WriteLine("     /" + e.Path);
            if (reopened.Find("peds.rpf") is { } pedsEntry)
                using (var inner = Services.Rpf.RpfReader.OpenNested(reopened, pedsEntry))
                    foreach (var e in inner.Entries) Console.WriteLine("     /peds.rpf/" + e.Path);
        }

        // The key is consumed only after a reservation was made and the build and reopen above
        // succeeded. An exception before this point leaves the key reserved but unused.
        if (reservation.Length > 0)
        {
            await api.ConsumeKeyAsync(key, reservation, peds);
            Console.WriteLine("KEY CONSUMED   admin page par ab 'used' dikhni chahiye");
        }

        Console.WriteLine();
        Console.WriteLine("  Sab theek. Sirf GTA folder mein install aur dlclist.xml baqi hain —");
        Console.WriteLine("  wo dono gaming PC par hi ho sakte hain.");
    }

    /// <summary>
    /// The real build path: from unit zips on disk, optionally with an empty peds.meta.
    /// Unit zips make it trivial to test one ped at a time and come back for the next one.
    ///   --build-pack OUT.rpf zip1;zip2;zip3   [nometa]
    /// </summary>
    private static void BuildPack(string outPath, string zipList, bool emptyMeta)
    {
        // Empty pieces are dropped, so "a.zip;;b.zip;" loads two zips.
        var zips = zipList.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (zips.Length == 0) { Console.WriteLine("Koi zip nahi di."); return; }

        var units = new List<Services.Peds.PedUnit>();
        Console.WriteLine();
        foreach (var z in zips)
        {
            // A missing zip is reported and skipped, and the rest still build.
            if (!File.Exists(z)) { Console.WriteLine("  nahi mili: " + z); continue; }
            var ped = ReadUnitMeta(z);
            var unit = Services.Peds.PedUnitZip.Load(ped, z);
            units.Add(unit);
            Console.WriteLine($"  {ped.Name,-20} {ped.ModelName,-20} {unit.Assets.Count} file(s)");
        }
        if (units.Count == 0) { Console.WriteLine("Kuch load nahi hua."); return; }

        // emptyMeta comes from the literal fourth argument "nometa". Any other value builds the
        // normal peds.meta.
        byte[] rpf = Services.Peds.DlcPack.Build(units, emptyMeta);
        // GetFullPath makes a bare file name resolve to the working directory, so GetDirectoryName
        // never returns null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        File.WriteAllBytes(outPath, rpf);

        Console.WriteLine();
        Console.WriteLine("  peds.meta : " + (emptyMeta ? "KHALI" : "hamari banayi hui"));
        Console.WriteLine($"  pack      : {rpf.Length:N0} bytes -> {outPath}");
    }

    /// <summary>
    /// Checks every resource in a built pack against the size its own flags make it.
    /// A file that lands on the wrong side of a block boundary is reported with the difference.
    /// </summary>
    private static void RscCheck(string rpfPath)
    {
        if (!File.Exists(rpfPath)) { Console.WriteLine("Pack nahi mili: " + rpfPath); return; }

        using var top = Services.Rpf.RpfReader.Open(rpfPath);
        // The ! here throws straight away if the pack has no peds.rpf, and OnStartup reports that
        // as an ERROR line.
        using var peds = Services.Rpf.RpfReader.OpenNested(top, top.Find("peds.rpf")!);

        int ok = 0, bad = 0, unreadable = 0;
        Console.WriteLine();
        foreach (var f in peds.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
        {
            byte[] b;
            try { b = peds.Extract(f); }
            catch (Exception e) { unreadable++; Console.WriteLine($"  FAIL  {f.Path,-38} {e.Message}"); continue; }

            // RpfReader hands resources back with their RSC7 header still on. Strip it and the
            // file is the container, which is what the flags are in reference to.
            long expect = 16 + (Services.Rpf.Rsc7.IsResourceFile(b)
                ? Services.Rpf.Rsc7.PayloadSize(Services.Rpf.Rsc7.SystemFlags(b), Services.Rpf.Rsc7.GraphicsFlags(b))
                : Services.Rpf.Rsc7.PayloadSize(f.Field8, f.FieldC));

            // Any difference, larger or smaller, counts as bad. The printed difference is the
            // actual size minus the expected size.
            if (b.Length == expect) ok++;
            else { bad++; Console.WriteLine($"  BAD   {f.Path,-38} mila {b.Length,13:N0}, chahiye {expect,13:N0}  (farq {b.Length - expect:N0})"); }
        }

        Console.WriteLine();
        Console.WriteLine($"  theek: {ok}   ghalat: {bad}   nikal na saka: {unreadable}");
        Console.WriteLine(bad == 0 && unreadable == 0
            ? "  Har file ka size uske apne flags se mel khata hai."
            : "  Uper wali files kharab nikli hain.");
    }

    /// <summary>
    /// Per-ped texture weight — reads the finished pack and adds up, for each ped, the size
    /// of the .ytd files (which is where textures live) and of everything else.
    /// </summary>
    private static void PedSizes(string rpfPath)
    {
        if (!File.Exists(rpfPath)) { Console.WriteLine("Pack nahi mili: " + rpfPath); return; }

        using var top  = Services.Rpf.RpfReader.Open(rpfPath);
        using var peds = Services.Rpf.RpfReader.OpenNested(top, top.Find("peds.rpf")!);

        var map = HarvestMap.Load(Path.Combine(AppContext.BaseDirectory, "harvest-map.txt"));

        // Group by top-level folder — every ped is <model>/<model>.*
        var groups = new Dictionary<string, List<Services.Rpf.RpfFileEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in peds.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
        {
            string[] p = f.Path.Split('/');
            // "superman/head_000_r.ydd" groups under "superman", and a loose "superman.yft" does
            // too, with its extension dropped.
            string g = p.Length > 1 ? p[0] : Path.GetFileNameWithoutExtension(p[0]);
            if (!groups.TryGetValue(g, out var list)) groups[g] = list = new();
            list.Add(f);
        }

        var rows = new List<(string Name, long Textures, long Total, string Verdict)>();
        foreach (var (name, files) in groups)
        {
            var m = map.GetValueOrDefault(name);
            if (m?.Skip == true) continue;
            string display = m?.DisplayName ?? Pretty(name);

            long tex = 0, total = 0;
            foreach (var f in files)
            {
                long len;
                // A file that won't extract is left out of both totals, so a ped's figures can be
                // lower than what is really stored.
                try { len = peds.Extract(f).Length; } catch { len = -1; }
                if (len < 0) continue;
                total += len;
                if (f.Name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)) tex += len;
            }

            double mb = tex / 1024.0 / 1024;
            // The grading looks only at texture megabytes. For example, 45 MB of .ytd falls into
            // the second band whatever the total size is.
            string verdict = mb < 30  ? "theek"
                           : mb < 60  ? "bhaari — aazma lein"
                           : mb < 120 ? "bohat bhaari — load fail ho sakti hai"
                           : "KHATARNAK — crash";
            rows.Add((display, tex, total, verdict));
        }

        Console.WriteLine();
        Console.WriteLine($"  {"Ped",-22} {"Textures",13} {"Kul",13}   Faisla");
        Console.WriteLine("  " + new string('-', 70));
        // Rows are sorted lightest first by texture size, so the heaviest peds end up at the
        // bottom of the table.
        foreach (var r in rows.OrderBy(r => r.Textures))
            Console.WriteLine($"  {r.Name,-22} {r.Textures / 1024.0 / 1024,10:N1} MB {r.Total / 1024.0 / 1024,10:N1} MB   {r.Verdict}");

        Console.WriteLine();
        // The counts match on the verdict text itself, so rewording a verdict above changes which
        // column it is counted in.
        Console.WriteLine($"  theek: {rows.Count(r => r.Verdict == "theek")}   " +
                          $"aazmane wali: {rows.Count(r => r.Verdict.StartsWith("bhaari"))}   " +
                          $"mushkil: {rows.Count(r => r.Verdict.StartsWith("bohat") || r.Verdict.StartsWith("KHATARNAK"))}");
    }

    /// <summary>
    /// Writes the legacy-map.txt the plugin's "import old names" button reads:
    ///     ped-id = ped_name
    /// from the per-unit ped.json files in the folder plus harvest-map.txt, which knows the
    /// in-game names.
    /// </summary>
    private static void LegacyMap(string folder)
    {
        var map = HarvestMap.Load(Path.Combine(AppContext.BaseDirectory, "harvest-map.txt"));
        // Without the map there is no display name to look up, so no file is written at all.
        if (map.Count == 0) { Console.WriteLine("harvest-map.txt nahi mili."); return; }

        // Reverse lookup: the display name -> the name it goes by inside the pack.
        var byFolder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Skipped entries and entries with an empty display name are left out. When two map lines
        // share a display name, the later one wins.
        foreach (var (pedName, m) in map)
            if (!m.Skip && m.DisplayName.Length > 0) byFolder[m.DisplayName] = pedName;

        var lines = new List<string>
        {
            "# ped-id = pack ke andar ka purana naam",
            "# Plugin ka \"Import from packs\" isay parh kar catalogue mein rakh deta hai,",
            "# aur wahan se naam license tak pohnchta hai (BUILD-SPEC 8.2).",
        };

        int wrote = 0, miss = 0;
        // Zips are processed in name order, so the output file comes out the same on every run
        // over the same folder.
        foreach (var zip in Directory.GetFiles(folder, "*.zip").OrderBy(f => f))
        {
            string? id = null, name = null;
            using (var z = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                var e = z.GetEntry("ped.json");
                // A zip without ped.json, or one missing either field, is passed over without
                // being counted as found or missing.
                if (e == null) continue;
                using var s = e.Open();
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                if (doc.RootElement.TryGetProperty("id", out var a)) id = a.GetString();
                if (doc.RootElement.TryGetProperty("displayName", out var b)) name = b.GetString();
            }
            if (id == null || name == null) continue;

            if (byFolder.TryGetValue(name, out var pedName))
            {
                lines.Add($"{id} = {pedName}");
                Console.WriteLine($"  {name,-22} -> {pedName}");
                wrote++;
            }
            else
            {
                // Nothing to map it to, so don't guess. Leaving it out just means its old
                // name can't be imported for it.
                Console.WriteLine($"  {name,-22} -> ?? map mein nahi mila");
                miss++;
            }
        }

        string outFile = Path.Combine(folder, "legacy-map.txt");
        // The file is rewritten on every run, even when nothing matched. It then holds just the
        // three header lines.
        File.WriteAllLines(outFile, lines);
        Console.WriteLine();
        Console.WriteLine($"  {wrote} mile, {miss} nahi mile — {outFile} ({new FileInfo(outFile).Length:N0} bytes)");
    }

    /// <summary>
    /// Builds a pack from one unit zip, reopens it and checks every resource inside came back
    /// out the same as it went in.
    /// </summary>
    private static void RoundTrip(string zipPath)
    {
        if (!File.Exists(zipPath)) { Console.WriteLine("Zip nahi mili: " + zipPath); return; }

        var ped   = ReadUnitMeta(zipPath);
        var unit  = Services.Peds.PedUnitZip.Load(ped, zipPath);
        // This is a copy, so the comparisons below don't depend on the unit's own collection.
        var assets = unit.Assets.ToDictionary(k => k.Key, k => k.Value);

        Console.WriteLine();
        Console.WriteLine($"{Path.GetFileName(zipPath)} — {ped.Name} · {assets.Count} file(s), streamed={ped.IsStreamed}");
        foreach (var (n, b) in assets.OrderByDescending(a => a.Value.LongLength)) Console.WriteLine($"    {n,-34} {b.Length,14:N0} b");

        byte[] pack = Services.Peds.DlcPack.Build(new[] { unit });

        string tmp = Path.Combine(Path.GetTempPath(), "melrania-roundtrip.rpf");
        File.WriteAllBytes(tmp, pack);
        Console.WriteLine();
        Console.WriteLine($"pack: {pack.Length:N0} bytes");

        int mismatch = 0, checkedOk = 0;
        using (var top   = Services.Rpf.RpfReader.Open(tmp))
        using (var inner = Services.Rpf.RpfReader.OpenNested(top, top.Find("peds.rpf")!))
            foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
            {
                // Match by extension — inside the pack the files carry the model name, not their zip names.
                bool isVerbatim = unit.Verbatim != null && unit.Verbatim.Any(v => v.EndsWith(Path.GetExtension(f.Name), StringComparison.OrdinalIgnoreCase));
                // Verbatim files are read as their stored block, without unpacking, to match how
                // they went in.
                byte[] got = isVerbatim ? inner.ExtractStored(f) : inner.Extract(f);
                byte[]? match = assets.Values.FirstOrDefault(v =>
                    // A stored block only has to start with the zip's bytes; everything else must match exactly.
                    isVerbatim ? got.Length >= v.Length && got.AsSpan(0, v.Length).SequenceEqual(v)
                               : v.Length == got.Length && v.AsSpan().SequenceEqual(got));
                if (match == null)
                {
                    mismatch++;
                    // For a mismatch, the input closest in size is printed to help spot which file
                    // it should have been.
                    var near = assets.Values.OrderBy(v => Math.Abs(v.Length - got.Length)).First();
                    Console.WriteLine($"    MISMATCH {f.Path,-30} got {got.Length:N0} b, qareeb tareen input {near.Length:N0} b");
                }
                else checkedOk++;
            }

        // Not reached when an exception is thrown above, so the temp pack can be left behind in
        // that case.
        File.Delete(tmp);
        Console.WriteLine();
        Console.WriteLine(mismatch == 0
            ? $"ROUND TRIP    ok — {checkedOk} file(s) byte-ba-byte wahi nikliin"
            : $"ROUND TRIP    FAIL — {mismatch} file(s) mel nahi khayin");
    }

    /// <summary>
    /// originalName only chooses the output style: a non-null value prints one summary row, and
    /// null prints the detailed block with the SHA-256.
    /// </summary>
    private static void WriteUnitZip(string folder, string pedId, string displayName, string? model, string gender, bool streamed,
        Dictionary<string, byte[]> assets, string? originalName = null, string thumbnail = "", string legacyModel = "", string version = "1.0.0",
        Dictionary<string, (uint System, uint Graphics)>? assetFlags = null,
        HashSet<string>? verbatim = null)
    {
        // The model name goes back on — files in a folder go under a folder named for the
        // model, loose ones are named for the model itself.
        string EntryName(string path)
        {
            // component came in as head_000_r.ydd; the game wants it under the ped's own name
            var parts = path.Replace('\\', '/').Split('/');
            if (parts.Length > 1) return model + "/" + parts[^1];

            // A loose file whose stem ends in "_p" keeps that suffix. "vito_p.ydd" becomes
            // "<model>_p.ydd", and "vito.yft" becomes "<model>.yft".
            bool parent = Path.GetFileNameWithoutExtension(parts[^1]).EndsWith("_p", StringComparison.OrdinalIgnoreCase);
            return model + (parent ? "_p" : "") + Path.GetExtension(parts[^1]);
        }
        string path = Path.Combine(folder, pedId + ".zip");
        // Create mode can't open a file that already exists, so any earlier zip for this id is
        // removed first.
        if (File.Exists(path)) File.Delete(path);

        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        {
            void Add(string name, byte[] bytes)
            {
                using var s = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open();
                s.Write(bytes);
            }

            // Two source paths that map to the same entry name produce two zip entries with one
            // name.
            foreach (var (n, b) in assets) Add(EntryName(n), b);

            // Only the odd ones — everything else carries its header inside
            // the file and doesn't need one here. This is just to know what to restore.
            if (assetFlags != null && assetFlags.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# Un files ke flags jinke shuru mein RSC7 header nahi hai.");
                sb.AppendLine("# <file> = <systemFlags> <graphicsFlags> [raw]");
                sb.AppendLine("# raw = ye file archive wali shakl mein hai; na kholi jaye, na dobara compress ho.");
                foreach (var (n, (sys, g)) in assetFlags)
                {
                    // " raw" is appended only for files also in the verbatim set.
                    string tag = verbatim?.Contains(n) == true ? " raw" : "";
                    sb.AppendLine($"{EntryName(n)} = {sys} {g}{tag}");
                }
                Add("flags.txt", System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
            }

            // The JSON is assembled by hand. Escape covers backslash and double quote in the
            // fields it is applied to. Optional fields are left out when they are empty, so a
            // reader has to treat a missing key as empty.
            string meta = "{\n"
                        + "  \"id\": \"" + pedId + "\",\n"
                        + "  \"displayName\": \"" + Escape(displayName) + "\",\n"
                        + "  \"modelName\": \"" + model + "\",\n"
                        + "  \"library\": \"superheroes\",\n"
                        + "  \"gender\": \"" + gender + "\",\n"
                        + "  \"isStreamed\": " + (streamed ? "true" : "false") + ",\n"
                        + (thumbnail.Length > 0 ? "  \"thumbnail\": \"" + Escape(thumbnail) + "\",\n" : "")
                        + (legacyModel.Length > 0 ? "  \"legacyModel\": \"" + Escape(legacyModel) + "\",\n" : "")
                        + "  \"version\": \"" + Escape(version) + "\"\n"
                        + "}\n";
            Add("ped.json", System.Text.Encoding.UTF8.GetBytes(meta));
        }

        // The size is read after the using block closes the archive, so it is the final size on
        // disk.
        long size = new FileInfo(path).Length;

        if (originalName != null)
        {
            Console.WriteLine($"  {displayName,-22} {model,-11} {size,12:N0} b  {(thumbnail.Length > 0 ? "img" : " - ")}  {pedId}.zip");
            return;
        }

        using var fs = File.OpenRead(path);
        // Lower-case hex of the finished zip, printed so it can be compared with the value entered
        // on the service.
        string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        Console.WriteLine();
        Console.WriteLine($"  {pedId}.zip");
        Console.WriteLine($"     display name : {displayName}");
        Console.WriteLine($"     model name   : {model}");
        Console.WriteLine($"     gender       : {gender}");
        Console.WriteLine($"     streamed     : {(streamed ? "yes (tick the box)" : "no")}");
        Console.WriteLine($"     size         : {size:N0} bytes");
        Console.WriteLine($"     sha256       : {sha}");
    }

    /// <summary>
    /// Exercises the real service against the live server: manifest and rebuild-check.
    /// Run from the command line so it needs no UI.
    /// </summary>
    private static async System.Threading.Tasks.Task ApiTest()
    {
        Console.WriteLine();
        var c = Services.SyteLorConfig.Load();
        if (!c.Ready) { Console.WriteLine("AUTH: " + c.Problem); return; }
        Console.WriteLine("AUTH ok   " + c.Email + "   device " + c.DeviceId);

        using var api = new Services.Api.SyteLorApi(c);

        Services.Api.Manifest m;
        try { m = await api.GetManifestAsync(); }
        catch (Services.Api.ApiException e)
        { Console.WriteLine($"MANIFEST failed [{e.Code}] {e.Message}"); return; }

        Console.WriteLine($"MANIFEST ok   schema {m.SchemaVersion}   updated {m.UpdatedAt}");
        foreach (var lib in m.Libraries)
        {
            Console.WriteLine($"  [{lib.Id}] {lib.Name}  ({lib.Peds.Count} peds)");
            foreach (var ped in lib.Peds)
                Console.WriteLine($"      {ped.Name,-22} {ped.ModelName,-14} v{ped.Version,-8} {ped.SizeBytes,12:N0} b  {(ped.IsStreamed ? "streamed" : "")}  {(Services.Api.PedDownloader.IsCached(ped) ? "CACHED" : "")}");
        }
        if (!m.Libraries.Any()) Console.WriteLine("  (khali — abhi koi ped 'published' nahi hai, ye theek hai)");

        var rec = await api.RebuildCheckAsync(Array.Empty<Services.Peds.InstalledPed>(),
                                              m.AllPeds.Select(p => p.Id));
        Console.WriteLine($"REBUILD-CHECK  keyRequired={rec.KeyRequired}  reason={rec.Reason}");
    }

    /// <summary>
    /// Builds three deliberately different packs to narrow down a crash at scan:
    ///   1 — only a streamed ped (isStreamedGfx=true, vito_mafia)
    ///   2 — one normal + one streamed
    ///   3 — only a normal ped (isStreamedGfx=false, superman)
    /// If 1 crashes and 3 doesn't, the streamed path is the culprit.
    /// </summary>
    private static void MakeTestPacks(string folder)
    {
        // The test packs take their files from this sample pack. Without it nothing is built.
        string sample = @"E:\GTA 5 Peds Installer\Add On peds\dlcpacks\addonpeds\dlc.rpf";
        if (!File.Exists(sample)) { Console.WriteLine("Sample nahi mila: " + sample); return; }

        var normal   = new Dictionary<string, byte[]>();
        var streamed = new Dictionary<string, byte[]>();

        using (var top   = Services.Rpf.RpfReader.Open(sample))
        using (var inner = Services.Rpf.RpfReader.OpenNested(top, top.Find("peds.rpf")!))
        {
            foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
            {
                // Paths starting with "superman" are sorted as the normal ped. Anything containing
                // "vito_mafia" is the streamed one, and everything else is ignored.
                if (f.Path.StartsWith("superman",  StringComparison.OrdinalIgnoreCase)) normal[f.Path]   = inner.Extract(f);
                else if (f.Path.Contains("vito_mafia", StringComparison.OrdinalIgnoreCase)) streamed[f.Path] = inner.Extract(f);
            }
        }

        Directory.CreateDirectory(folder);

        var p1 = Services.Peds.DlcPack.Build(new[]
        {
            new Services.Peds.PedUnit(new Services.Peds.PedDefinition
            { ModelName = "SupermanBvS", DisplayName = "Streamed only", Gender = Services.Peds.PedGender.Male,
              IsStreamed = true }, streamed)
        });
        File.WriteAllBytes(Path.Combine(folder, "TEST1-streamed-only.rpf"), p1);

        var p2 = Services.Peds.DlcPack.Build(new[]
        {
            new Services.Peds.PedUnit(new Services.Peds.PedDefinition
            { ModelName = "MelraniaTestA", DisplayName = "Normal", Gender = Services.Peds.PedGender.Male }, normal),
            new Services.Peds.PedUnit(new Services.Peds.PedDefinition
            { ModelName = "SupermanBvS", DisplayName = "Streamed", Gender = Services.Peds.PedGender.Male,
              IsStreamed = true }, streamed),
        });
        File.WriteAllBytes(Path.Combine(folder, "TEST2-two-different.rpf"), p2);

        var p3 = Services.Peds.DlcPack.Build(new[]
        {
            new Services.Peds.PedUnit(new Services.Peds.PedDefinition
            { ModelName = "SupermanBvS", DisplayName = "Normal only", Gender = Services.Peds.PedGender.Male }, normal)
        });
        File.WriteAllBytes(Path.Combine(folder, "TEST3-normal-only.rpf"), p3);

        Console.WriteLine();
        foreach (var f in Directory.GetFiles(folder, "TEST*.rpf").OrderBy(x => x))
            Console.WriteLine($"  {Path.GetFileName(f),-30} {new FileInfo(f).Length,12:N0} bytes");
        Console.WriteLine();
        Console.WriteLine("  Ek ek kar ke aazmayein — 3, phir 1, phir 2.");
    }

    /// <summary>
    /// Looks at the installed custom_peds dlc.rpf under the game folder and lists the model
    /// names at the root of its peds.rpf — the names the game spawns them by.
    /// </summary>
    private static void CheckInstalled(string gtaFolder)
    {
        string path = Path.Combine(gtaFolder, "mods", "update", "x64", "dlcpacks", "custom_peds", "dlc.rpf");
        Console.WriteLine();
        Console.WriteLine("dekh raha hoon: " + path);

        if (!File.Exists(path))
        {
            Console.WriteLine("\n[X] Yahan koi pack nahi hai. PED-INSTALL-KAREIN.bat chalayein.");
            return;
        }

        var fi = new FileInfo(path);
        Console.WriteLine($"    size {fi.Length:N0} bytes   likhi gayi {fi.LastWriteTime}");
        Console.WriteLine();

        using var top = Services.Rpf.RpfReader.Open(path);
        var peds = top.Find("peds.rpf");
        if (peds == null) { Console.WriteLine("[X] Is pack mein peds.rpf hai hi nahi."); return; }

        using var inner = Services.Rpf.RpfReader.OpenNested(top, peds);
        var names = inner.Entries.OfType<Services.Rpf.RpfFileEntry>()
            .Where(f => f.Parent is null || f.Parent.Name == "")
            .Select(f => Path.GetFileNameWithoutExtension(f.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();

        Console.WriteLine("Is pack mein ye model names hain:");
        foreach (var n in names) Console.WriteLine("    " + n);
        Console.WriteLine();
        Console.WriteLine("Game mein bilkul yehi naam spawn karna hai (chhote baṛe harf se farq nahi parta).");
    }

    /// <summary>Opens an RPF and prints its layout — what --rpf-dump prints.</summary>
    private static void DumpRpf(string path)
    {
        if (!File.Exists(path)) { Console.WriteLine("File nahi mili: " + path); return; }

        using var rpf = Services.Rpf.RpfReader.Open(path);
        Console.WriteLine();
        Console.WriteLine($"{Path.GetFileName(path)}  ({new FileInfo(path).Length:N0} bytes)");
        Console.WriteLine($"  encryption {rpf.Encryption}   entries {rpf.EntryCount}");
        Console.WriteLine();

        Print(rpf, rpf.Root, "");

        // Peds live one level down — open any nested archives and list them too.
        foreach (var nested in rpf.Entries.OfType<Services.Rpf.RpfFileEntry>()
                     .Where(f => f.Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine();
            Console.WriteLine("--- nested: " + nested.Path + " ---");
            try
            {
                using var inner = Services.Rpf.RpfReader.OpenNested(rpf, nested);
                Console.WriteLine($"  encryption {inner.Encryption}   entries {inner.EntryCount}");
                Print(inner, inner.Root, "  ");
            }
            catch (Exception e) { Console.WriteLine("  kholi nahi ja saki: " + e.Message); }
        }

        // Small XML file is the real proof the binary layout is decoded correctly.
        foreach (var xml in rpf.Entries.OfType<Services.Rpf.RpfFileEntry>()
                     .Where(f => f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine();
            Console.WriteLine($"--- {xml.Path} ({xml.CompressedSize} -> {xml.UncompressedSize}) ---");
            string text = rpf.ExtractText(xml);
            // Long XML is cut at 700 characters so the dump stays readable.
            Console.WriteLine(text.Length > 700 ? text[..700] + "…" : text);
        }

        Console.WriteLine();
    }

    /// <summary>
    /// --rpf-cat: without an inner path, summarises the encryption field of the binary entries
    /// and lists the unencrypted ones; with one, prints that entry's fields and its text.
    /// </summary>
    private static void CatRpf(string archive, string inner)
    {
        if (!File.Exists(archive)) { Console.WriteLine("File nahi mili: " + archive); return; }

        using var rpf = Services.Rpf.RpfReader.Open(archive);
        Console.WriteLine();
        Console.WriteLine($"{Path.GetFileName(archive)} — {rpf.Encryption}, {rpf.EntryCount} entries");

        if (inner.Length == 0)
        {
            var files = rpf.Entries.OfType<Services.Rpf.RpfFileEntry>().ToList();
            Console.WriteLine();
            Console.WriteLine("  encryption field (binary entries):");
            // For binary entries FieldC is the encryption field, so grouping by it shows how many
            // files use each value.
            foreach (var g in files.Where(f => !f.IsResource).GroupBy(f => f.FieldC).OrderBy(g => g.Key))
                Console.WriteLine($"    0x{g.Key:X8}  ->  {g.Count()} files");
            Console.WriteLine($"  binary {files.Count(f => !f.IsResource)} · resource {files.Count(f => f.IsResource)}");
            Console.WriteLine();
            Console.WriteLine("  --- enc=0 (unencrypted) files ---");
            foreach (var f in files.Where(f => !f.IsResource && f.FieldC == 0).OrderBy(f => f.Path))
                Console.WriteLine("    " + f.Path);
            return;
        }

        var entry = rpf.Find(inner);
        if (entry == null)
        {
            Console.WriteLine("'" + inner + "' nahi mili. Milte julte naam:");
            // This matches on the leaf name only, and prints at most 20 suggestions.
            string leaf = Path.GetFileName(inner);
            foreach (var f in rpf.Entries.OfType<Services.Rpf.RpfFileEntry>()
                         .Where(f => f.Name.Contains(leaf, StringComparison.OrdinalIgnoreCase)).Take(20))
                Console.WriteLine("  " + f.Path);
            return;
        }

        Console.WriteLine("  " + entry.Path);
        Console.WriteLine($"    compressed   {entry.CompressedSize}");
        Console.WriteLine($"    uncompressed {entry.UncompressedSize}");
        Console.WriteLine($"    offset       {entry.Offset:N0}");
        Console.WriteLine("    kind         " + (entry.IsResource ? "resource" : "binary"));
        Console.WriteLine($"    field8       0x{entry.Field8:X8}");
        Console.WriteLine($"    fieldC       0x{entry.FieldC:X8}   <- binary entries mein ye encryption hai");
        Console.WriteLine();
        Console.WriteLine(rpf.ExtractText(entry));
    }

    /// <summary>
    /// Builds a pack of three peds (two normal, one streamed) from the sample's files and checks
    /// the meta, content.xml, the layout of the nested peds.rpf and that every byte came through.
    /// With a path the pack is kept there; otherwise it goes to temp and is deleted.
    /// </summary>
    private static void TestPack(string outPath)
    {
        int pass = 0, fail = 0;
        void Check(string what, bool ok, string detail = "")
        { Console.WriteLine($"  {(ok ? "PASS" : "FAIL")}  {what}{(detail.Length > 0 ? "  — " + detail : "")}"); if (ok) pass++; else fail++; }

        string sample = @"E:\GTA 5 Peds Installer\Add On peds\dlcpacks\addonpeds\dlc.rpf";
        if (!File.Exists(sample)) { Console.WriteLine("Sample dlc.rpf nahi mila: " + sample); return; }

        try
        {
            var normal   = new Dictionary<string, byte[]>();
            var streamed = new Dictionary<string, byte[]>();

            using (var top   = Services.Rpf.RpfReader.Open(sample))
            using (var inner = Services.Rpf.RpfReader.OpenNested(top, top.Find("peds.rpf")!))
            {
                foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
                {
                    if (f.Path.StartsWith("superman",  StringComparison.OrdinalIgnoreCase)) normal[f.Path]   = inner.Extract(f);
                    else if (f.Path.Contains("vito_mafia", StringComparison.OrdinalIgnoreCase)) streamed[f.Path] = inner.Extract(f);
                }
            }
            Console.WriteLine($"\nsample se mila: aam ped ki {normal.Count} files, streamed ki {streamed.Count}\n");

            var units = new[]
            {
                new Services.Peds.PedUnit(new Services.Peds.PedDefinition
                { ModelName = "MelraniaTestA", DisplayName = "Test A", Gender = Services.Peds.PedGender.Male }, normal),
                new Services.Peds.PedUnit(new Services.Peds.PedDefinition
                { ModelName = "MelraniaTestB", DisplayName = "Test B", Gender = Services.Peds.PedGender.Female }, normal),
                new Services.Peds.PedUnit(new Services.Peds.PedDefinition
                { ModelName = "SupermanBvS", DisplayName = "Streamed test", Gender = Services.Peds.PedGender.Male,
                  IsStreamed = true }, streamed),
            };

            byte[] pack = Services.Peds.DlcPack.Build(units);
            Check("dlc.rpf ban gayi", pack.Length != 0, $"{pack.Length:N0} bytes");

            // Without an output path the pack goes to a uniquely named temp file, which is deleted
            // again at the end.
            string path = outPath.Length > 0
                ? outPath
                : Path.Combine(Path.GetTempPath(), "melrania-pack-" + Guid.NewGuid().ToString("N")[..8] + ".rpf");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, pack);

            using (var rpf = Services.Rpf.RpfReader.Open(path))
            {
                var names = rpf.Entries.OfType<Services.Rpf.RpfFileEntry>().Select(f => f.Name).OrderBy(x => x).ToList();
                // The top level is expected to hold exactly setup2.xml, content.xml, peds.meta and
                // peds.rpf.
                Check("chaaron files mojood", names.Count == 4, string.Join(", ", names));
                foreach (var n in new[] { "setup2.xml", "content.xml", "peds.meta", "peds.rpf" })
                    Check(n + " mil gayi", rpf.Find(n) != null);

                var meta = rpf.Find("peds.meta");
                if (meta != null)
                {
                    string text = rpf.ExtractText(meta);
                    Check("peds.meta mein sahi root element hai", text.Contains("<CPedModelInfo__InitDataList>"));
                    int items = System.Text.RegularExpressions.Regex.Matches(text, "<Item>").Count;
                    // Three units are expected to give three <Item> blocks in one shared
                    // peds.meta.
                    Check("teenon peds ek hi meta mein hain", items == 3, $"{items} items");
                    foreach (var u in units)
                        Check(u.Ped.ModelName + " meta mein hai", text.Contains("<Name>" + u.Ped.ModelName + "</Name>"));
                    Check("male defaults lage", text.Contains("<Pedtype>CIVMALE</Pedtype>") && text.Contains("move_m@generic"));
                    Check("female defaults bhi lage", text.Contains("<Pedtype>CIVFEMALE</Pedtype>") && text.Contains("move_f@generic"));
                    Check("streamed ped par IsStreamedGfx true hai",
                        text.Contains("<IsStreamedGfx value=\"true\" />") && text.Contains("<IsStreamedGfx value=\"false\" />"));
                    // This odd value, with its spaces and minus sign, has to come out exactly as
                    // written here.
                    Check("wo ajeeb value bilkul waisi hi hai", text.Contains("<KilledPerceptionRangeModifer value=\" - 1.000000\" />"));
                }

                var content = rpf.Find("content.xml");
                if (content != null)
                {
                    string text = rpf.ExtractText(content);
                    // content.xml is expected to point at the meta inside the archive through the
                    // pack's device name, and never at a user folder.
                    Check("content.xml archive ke ANDAR ki meta par ishara karta hai", text.Contains("o_custom_peds:/peds.meta"));
                    Check("Documents wala raasta kahin nahi", !text.Contains("user:/UserMods"));
                }

                var pedsEntry = rpf.Find("peds.rpf");
                if (pedsEntry != null)
                {
                    using var inner = Services.Rpf.RpfReader.OpenNested(rpf, pedsEntry);
                    Check("nested peds.rpf khul gayi", true, $"{inner.EntryCount} entries");

                    foreach (var model in new[] { "MelraniaTestA", "MelraniaTestB" })
                    {
                        // Non-streamed peds are flattened to the root under their model name. Each
                        // of them is expected to have four files there.
                        var rootFiles = inner.Entries.OfType<Services.Rpf.RpfFileEntry>()
                            .Where(f => (f.Parent is null || f.Parent.Name == "") && f.Name.StartsWith(model))
                            .Select(f => f.Name).OrderBy(x => x).ToList();
                        Check(model + " ki chaar files root par hain", rootFiles.Count == 4, string.Join(", ", rootFiles));
                    }

                    var dir = inner.Entries.OfType<Services.Rpf.RpfDirectoryEntry>().FirstOrDefault(d => d.Name == "SupermanBvS");
                    Check("SupermanBvS ka folder ban gaya", dir != null, dir != null ? $"{dir.Children.Count} files andar" : "");
                    Check("component files ka naam nahi badla (head/uppr/lowr waghera)",
                        dir != null && dir.Children.Any(c => c.Name.StartsWith("head_")));
                    Check("SupermanBvS ki yft aur ymt root par hain",
                        inner.Find("SupermanBvS.yft") != null && inner.Find("SupermanBvS.ymt") != null);

                    int same = 0, broken = 0;
                    foreach (var (name, data) in normal)
                    {
                        // Normal files are looked up as MelraniaTestA plus the original extension,
                        // which is the name the build gives them at the root.
                        var entry = inner.Find("MelraniaTestA" + Path.GetExtension(name));
                        if (entry != null && inner.Extract(entry).AsSpan().SequenceEqual(data)) same++; else broken++;
                    }
                    foreach (var (name, data) in streamed)
                    {
                        string leaf = Path.GetFileName(name);
                        // Streamed files from a folder are looked up under SupermanBvS/ by their
                        // leaf name. Loose streamed files are looked up as SupermanBvS plus the
                        // extension.
                        var entry = inner.Find(name.Contains('/') ? "SupermanBvS/" + leaf : "SupermanBvS" + Path.GetExtension(leaf));
                        if (entry != null && inner.Extract(entry).AsSpan().SequenceEqual(data)) same++; else broken++;
                    }
                    Check("saara data byte-for-byte wahi", broken == 0, $"{same} theek, {broken} kharab");
                }

                // A kept pack is left in place. A temp one is deleted, though only when no
                // exception happened before this point.
                if (outPath.Length > 0) Console.WriteLine("\nfile rakhi hai: " + path);
                else File.Delete(path);
            }
        }
        catch (Exception ex) { Check("bina exception ke chala", false, ex.Message); }

        Console.WriteLine($"\n{pass} pass · {fail} fail — {(fail == 0 ? "SAB THEEK" : "MASLA HAI")}\n");
    }

    /// <summary>
    /// Dumps every nested resource's flag fields and first bytes, and tells whether the files
    /// are stored with or without their RSC7 header.
    /// </summary>
    private static void TestResource(string archive)
    {
        using var top   = Services.Rpf.RpfReader.Open(archive);
        var nested = top.Entries.OfType<Services.Rpf.RpfFileEntry>().FirstOrDefault(f => f.Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase));
        if (nested == null) { Console.WriteLine("koi nested .rpf nahi mili"); return; }

        using var inner = Services.Rpf.RpfReader.OpenNested(top, nested);
        Console.WriteLine($"\n{nested.Name} — {inner.EntryCount} entries\n");
        Console.WriteLine($"{"file",-28} {"comp",-8} {"field8",-11} {"fieldC",-11} pehle 8 bytes           RSC7?");
        Console.WriteLine(new string('-', 100));

        int hasHeader = 0, noHeader = 0;
        foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
        {
            byte[] data;
            // The bytes are read as stored, without decompressing, to see whether the header
            // itself is in the archive.
            try { data = inner.Extract(f, decompress: false); }
            catch (Exception e) { Console.WriteLine($"{f.Name,-28} nikaal nahi saka: {e.Message}"); continue; }

            string head = string.Join(' ', data.Take(8).Select(b => b.ToString("X2")));
            // This reads the first four bytes as a little-endian integer and compares them with
            // the "RSC7" magic. Anything shorter than four bytes counts as having no header.
            bool rsc7 = data.Length >= 4 && BitConverter.ToUInt32(data, 0) == Services.Rpf.Rsc7.Magic;
            if (rsc7) hasHeader++; else noHeader++;

            Console.WriteLine($"{f.Name,-28} {f.CompressedSize,-8} 0x{f.Field8:X8}  0x{f.FieldC:X8}  {head}  {(rsc7 ? "HAAN" : "nahi")}");
        }

        Console.WriteLine();
        Console.WriteLine($"RSC7 header ke SATH: {hasHeader}   ·   BAGHAIR: {noHeader}");
        Console.WriteLine();
        Console.WriteLine(hasHeader == 0
            ? "=> Archive mein files BINA RSC7 header ke rakhi jati hain. Pack karte waqt\n   header hata kar uske systemFlags/graphicsFlags entry mein daalne honge."
            : noHeader == 0
            ? "=> Files apne RSC7 header ke SATH rakhi jati hain. Pack karte waqt file jyun ki\n   tyun daal dein, aur flags header se parh kar entry mein bhi likh dein."
            : "=> Mila jula natija — aur ghor chahiye.");
        Console.WriteLine();
    }

    private static void TestBuild()
    {
        int pass = 0, fail = 0;
        void Check(string what, bool ok, string detail = "")
        { Console.WriteLine($"  {(ok ? "PASS" : "FAIL")}  {what}{(detail.Length > 0 ? "  — " + detail : "")}"); if (ok) pass++; else fail++; }

        string path = Path.Combine(Path.GetTempPath(), "melrania-build-" + Guid.NewGuid().ToString("N")[..8] + ".rpf");
        Console.WriteLine($"\nbana raha hoon: {path}\n");

        try
        {
            // 1. A small tree of our own — proves folders and plain files assemble correctly.
            var b = new Services.Rpf.RpfBuilder();
            // The plain text files are stored compressed, so the reader's inflate path is also
            // exercised.
            b.Root.Add("alpha.ymt", System.Text.Encoding.UTF8.GetBytes("<alpha/>"), compress: true);
            var sub = b.Root.Folder("streamed_ped");
            sub.Add("head_000_r.txt", System.Text.Encoding.UTF8.GetBytes(new string('h', 5000)), compress: true);
            sub.Add("uppr_000_u.txt", System.Text.Encoding.UTF8.GetBytes(new string('u', 3000)), compress: true);

            byte[] built = b.Build();

            // 2. Real RSC7 files lifted from a sample pack, when it's there.
            string sample = @"E:\GTA 5 Peds Installer\Add On peds\dlcpacks\addonpeds\dlc.rpf";
            var resources = new Dictionary<string, byte[]>();
            if (File.Exists(sample))
            {
                using var top   = Services.Rpf.RpfReader.Open(sample);
                var pedsEntry = top.Find("peds.rpf");
                if (pedsEntry != null)
                {
                    using var inner = Services.Rpf.RpfReader.OpenNested(top, pedsEntry);
                    foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource && f.Name.StartsWith("superman")))
                        resources[f.Name] = inner.Extract(f);
                }
            }
            // Resources go in through AddResource so their header flags reach the entry. Build is
            // called again only when some were actually found.
            foreach (var (n, d) in resources) b.Root.AddResource(n, d);
            if (resources.Count > 0) { built = b.Build(); Console.WriteLine($"(sample se {resources.Count} asli ped files bhi shamil ki gayin)\n"); }

            // 3. A combined pack — just what the little XML parser needs: a document, an
            //    element and text inside it.
            string setup =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SSetupData><deviceName>o_custom_peds</deviceName></SSetupData>";
            string content =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CDataFileMgr__ContentsOfDataFileXml/>";

            var pack = new Services.Rpf.RpfBuilder();
            pack.Root.Add("content.xml", System.Text.Encoding.UTF8.GetBytes(content), compress: true);
            pack.Root.Add("setup2.xml",  System.Text.Encoding.UTF8.GetBytes(setup),   compress: true);
            // peds.rpf is added as a whole archive. The check further down expects it stored
            // without compression.
            pack.Root.AddArchive("peds.rpf", built);
            pack.Save(path);

            Check("file ban gayi", File.Exists(path), $"{new FileInfo(path).Length:N0} bytes");
            // The finished file length must be a whole multiple of 512 bytes. For example, 3,584
            // passes and 3,600 fails.
            Check("512 ke multiple par khatam", new FileInfo(path).Length % 512 == 0);

            // 4. Reopen with the reader and check what comes back is what went in.
            using var rpf = Services.Rpf.RpfReader.Open(path);
            Check("hamare reader se khul gayi", true, $"{rpf.EntryCount} entries, {rpf.Encryption}");

            var names = rpf.Entries.OfType<Services.Rpf.RpfFileEntry>().Select(f => f.Path).OrderBy(x => x).ToList();
            // Only the three top-level files are expected. The contents of peds.rpf are checked on
            // their own below.
            Check("teenon files mojood", names.Count == 3, string.Join(", ", names));

            var m = rpf.Find("content.xml");
            Check("content.xml wahi hai", m != null && rpf.ExtractText(m) == content);
            var x = rpf.Find("setup2.xml");
            Check("setup2.xml wahi hai",  x != null && rpf.ExtractText(x) == setup);

            var p = rpf.Find("peds.rpf");
            Check("peds.rpf raw stored hai", p != null && !p.IsCompressed);

            // 4b. And the one that actually matters: does the NESTED archive open and round-trip?
            if (p != null)
            {
                using var inner = Services.Rpf.RpfReader.OpenNested(rpf, p);
                Check("nested archive khul gayi", true, $"{inner.EntryCount} entries");

                var a = inner.Find("alpha.ymt");
                Check("nested file wahi hai", a != null && inner.ExtractText(a) == "<alpha/>");

                var nested = inner.Find("streamed_ped/head_000_r.txt");
                Check("nested folder ke andar wali file mil gayi", nested != null, nested != null ? $"{nested.UncompressedSize} bytes" : "");
                if (nested != null) Check("us ka content bhi theek", inner.ExtractText(nested) == new string('h', 5000));

                foreach (var (n, data) in resources)
                {
                    var e = inner.Find(n);
                    if (e == null) { Check(n + " mil gayi", false); continue; }
                    var got = inner.Extract(e);
                    Check(n + " byte-for-byte wahi hai", got.AsSpan().SequenceEqual(data),
                        $"{got.Length:N0} bytes · resource={e.IsResource} · " +
                        $"flags 0x{e.Field8:X8}/0x{e.FieldC:X8}");
                }
            }
        }
        catch (Exception ex) { Check("bina exception ke chala", false, ex.Message); }
        finally { try { File.Delete(path); } catch { } }

        Console.WriteLine($"\n{pass} pass · {fail} fail — {(fail == 0 ? "SAB THEEK" : "MASLA HAI")}\n");
    }

    /// <summary>
    /// Round-trips a copy of a real archive through RpfPatcher: one file is replaced twice —
    /// once with content that fits in place, once with content too big for its block — and
    /// then the new content, every other file and every nested archive are checked.
    /// </summary>
    private static void TestPatch(string archive)
    {
        if (!File.Exists(archive)) { Console.WriteLine("File nahi mili: " + archive); return; }

        string work = Path.Combine(Path.GetTempPath(), "melrania-rpf-test-" + Guid.NewGuid().ToString("N")[..8] + ".rpf");
        // All patching happens on a copy in temp. The archive passed in is never changed.
        File.Copy(archive, work, overwrite: true);
        Console.WriteLine("\ncopy: " + work);

        int pass = 0, fail = 0;

        void Check(string what, bool ok, string detail = "")
        {
            Console.WriteLine($"  {(ok ? "PASS" : "FAIL")}  {what}{(detail.Length > 0 ? "  — " + detail : "")}");
            if (ok) pass++; else fail++;
        }

        try
        {
            string target;
            Dictionary<string, byte[]> baseline;

            // What's in there now, so every other file can be checked afterwards
            using (var rpf = Services.Rpf.RpfReader.Open(work))
            {
                baseline = rpf.Entries.OfType<Services.Rpf.RpfFileEntry>()
                    .Where(f => !f.IsResource && !f.IsEncrypted && !f.Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(f => f.Path, f => rpf.Extract(f));

                // Prefer an xml file as the target; otherwise take the first one.
                target = baseline.Keys.FirstOrDefault(k => k.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        ?? baseline.Keys.First();
            }

            Console.WriteLine($"target: {target}   (baqi {baseline.Count - 1} files bhi check hongi)\n");

            string original = System.Text.Encoding.UTF8.GetString(baseline[target]);

            // A little more (fits in the existing block) and a lot more (doesn't, so it goes to the end).
            string grown = string.Concat(Enumerable.Range(0, 900).Select(_ => Guid.NewGuid().ToString("N")));

            foreach (var (name, xml) in new[] {
                ("in-place", original + "<!-- melrania small -->"),
                ("append",   original + "<!-- " + grown + " -->") })
            {
                // ReplaceFile works on the file on disk. The second write starts from the state
                // the first one left behind.
                var r = Services.Rpf.RpfPatcher.ReplaceFile(work, target, System.Text.Encoding.UTF8.GetBytes(xml));
                bool expectInPlace = name == "in-place";

                Console.WriteLine($"[{name}] inPlace={r.WroteInPlace}  offset={r.Offset:N0}  {r.CompressedSize} <- {r.UncompressedSize}");
                // The small change is expected to be written in place, and the large one appended.
                Check($"[{name}] wahi raasta chala jo maqsood tha", r.WroteInPlace == expectInPlace);

                // The baseline is updated so the final check compares against the last content
                // written, not the original.
                baseline[target] = System.Text.Encoding.UTF8.GetBytes(xml);
            }

            string expected = System.Text.Encoding.UTF8.GetString(baseline[target]);

            Console.WriteLine();
            using (var rpf = Services.Rpf.RpfReader.Open(work))
            {
                Check("archive dobara khul gayi", true, $"{rpf.EntryCount} entries");

                // The file we patched must now hold the last content written.
                var patched = rpf.Find(target);
                Check("badli hui file mil rahi hai", patched != null);
                if (patched != null)
                {
                    string got = System.Text.Encoding.UTF8.GetString(rpf.Extract(patched));
                    Check("naya content bilkul wahi hai", got == expected, got == expected ? "" : $"{got.Length} bytes mile, {expected.Length} chahiye the");
                }

                // And the rest of the file wasn't disturbed by either write.
                int same = 0, broken = 0;
                foreach (var (n, data) in baseline)
                {
                    if (n == target) continue;
                    var e = rpf.Find(n);
                    if (e == null) { broken++; continue; }
                    if (rpf.Extract(e).SequenceEqual(data)) same++; else broken++;
                }
                Check("baqi files jyun ki tyun", broken == 0, $"{same} theek, {broken} kharab");

                // Every nested archive still opens — i.e. nothing got shifted or clobbered.
                foreach (var nested in rpf.Entries.OfType<Services.Rpf.RpfFileEntry>()
                             .Where(f => f.Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)))
                {
                    // Opening every nested archive again shows the appended block didn't overwrite
                    // or move any archive's data.
                    try { using var opened = Services.Rpf.RpfReader.OpenNested(rpf, nested); Check("nested " + nested.Name + " khul gayi", true, $"{opened.EntryCount} entries"); }
                    catch (Exception e) { Check("nested " + nested.Name + " khul gayi", false, e.Message); }
                }
            }
        }
        catch (Exception e) { Check("test bina exception ke chala", false, e.Message); }
        finally { try { File.Delete(work); } catch { } }

        Console.WriteLine($"\n{pass} pass · {fail} fail — {(fail == 0 ? "SAB THEEK" : "MASLA HAI")}\n");
    }

    private static void DlcListCmd(string updateRpf, string action)
    {
        if (!File.Exists(updateRpf)) { Console.WriteLine("File nahi mili: " + updateRpf); return; }

        Console.WriteLine();
        // Any action other than register or rollback, "check" included, only reports status.
        switch (action.ToLowerInvariant())
        {
            case "register":
                Console.WriteLine(Services.Rpf.DlcList.Register(updateRpf));
                break;
            case "rollback":
                Console.WriteLine(Services.Rpf.DlcList.Rollback(updateRpf));
                break;
            default:
                var st = Services.Rpf.DlcList.Check(updateRpf);
                Console.WriteLine($"  readable : {st.Readable}");
                Console.WriteLine($"  our line : {(st.Present ? "MOJOOD" : "nahi")}");
                if (st.Problem.Length > 0) Console.WriteLine("  problem  : " + st.Problem);
                if (st.Xml != null)
                {
                    // Only the line count and the last four lines are shown. Those four are where
                    // the added line would appear.
                    var lines = st.Xml.Split('\n');
                    Console.WriteLine($"  lines    : {lines.Length}");
                    Console.WriteLine("  aakhri 4 lines:");
                    foreach (var l in lines.TakeLast(4)) Console.WriteLine("    " + l.TrimEnd());
                }
                break;
        }
        Console.WriteLine();
    }
    private static void Print(Services.Rpf.RpfReader rpf, Services.Rpf.RpfDirectoryEntry dir, string indent)
    {
        foreach (var child in dir.Children)
        {
            if (child is Services.Rpf.RpfDirectoryEntry d)
            {
                Console.WriteLine($"{indent}  [dir]  {d.Name}/  ({d.EntriesCount} items)");
                Print(rpf, d, indent + "    ");
            }
            else if (child is Services.Rpf.RpfFileEntry f)
            {
                string kind = f.IsResource ? "res" : "bin";
                // A compressed entry shows both sizes. An uncompressed one shows only its stored
                // size.
                string size = f.IsCompressed ? $"{f.CompressedSize} -> {f.UncompressedSize}" : $"{f.StoredSize} raw";
                Console.WriteLine($"{indent}  [{kind}]  {f.Name,-30} {size,-22} @{f.Offset:N0}");
            }
        }
    }

    // ── --harvest ───────────────────────────────────────────────────────────────
    /// <summary>
    /// Reads the peds out of a built pack's peds.rpf, one group per model, and writes each
    /// one out as its own unit zip.
    /// </summary>
    private static void Harvest(string rpfPath, string outFolder)
    {
        if (!File.Exists(rpfPath)) { Console.WriteLine("Pack nahi mili: " + rpfPath); return; }

        using var top = Services.Rpf.RpfReader.Open(rpfPath);
        var pedsEntry = top.Find("peds.rpf");
        if (pedsEntry == null) { Console.WriteLine("Is pack mein peds.rpf nahi hai."); return; }

        using var inner = Services.Rpf.RpfReader.OpenNested(top, pedsEntry);

        // Group by top-level folder — every ped is <model>/<model>.*
        var grouped = new Dictionary<string, List<Services.Rpf.RpfFileEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
        {
            string[] p = f.Path.Split('/');
            // Grouping works the same way as in PedSizes: by the first folder, or by the stem of a
            // loose file.
            string g = p.Length > 1 ? p[0] : Path.GetFileNameWithoutExtension(p[0]);
            if (!grouped.TryGetValue(g, out var list)) grouped[g] = list = new();
            list.Add(f);
        }

        var groups = new Dictionary<string, Func<PedFiles>>(StringComparer.OrdinalIgnoreCase);
        // Each group's files are read lazily. A ped that is skipped by the map is never extracted,
        // and a read failure stays with that ped.
        foreach (var (pedName, files) in grouped)
            groups[pedName] = () => ReadFromPack(inner, files);

        EmitUnits(groups, outFolder, Path.GetFileName(rpfPath));
    }

    // ── --harvest-folder ────────────────────────────────────────────────────────
    /// <summary>
    /// Reads RAW peds — loose .ydd/.ytd/.yft/.ymt/.yld/.ycd files on disk, not inside an .rpf —
    /// and writes them out as ped units the same way --harvest does for a pack.
    /// </summary>
    private static void HarvestFolder(string inFolder, string outFolder)
    {
        if (!Directory.Exists(inFolder)) { Console.WriteLine("Folder nahi mila: " + inFolder); return; }

        string[] exts = { ".ydd", ".ytd", ".yft", ".ymt", ".yld", ".ycd" };
        var all = Directory.GetFiles(inFolder, "*.*", SearchOption.AllDirectories)
                           .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        if (all.Count == 0) { Console.WriteLine("Is folder mein koi ped file nahi mili."); return; }

        // Model names are the stems of the .yft/.ymt/.ydd files. A file sitting in a folder
        // named after one of them belongs to that model.
        var folderModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in all)
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext is not (".yft" or ".ymt" or ".ydd")) continue;
            folderModels.Add(Path.GetFileNameWithoutExtension(f));
        }

        var grouped = new Dictionary<string, List<(string Disk, string Rel)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var abs in all)
        {
            string folder = Path.GetFileName(Path.GetDirectoryName(abs)) ?? "";
            string stem   = Path.GetFileNameWithoutExtension(abs);

            string key, rel;
            // "vito/head_000_r.ydd" belongs to vito when vito is a known model. The stem check
            // keeps "vito/vito.yft" as a loose file instead.
            if (folderModels.Contains(folder) && !stem.Equals(folder, StringComparison.OrdinalIgnoreCase))
            {
                key = folder;             // pedName/head_000_r.ydd → model pedName
                rel = folder + "/" + Path.GetFileName(abs);
            }
            else if (stem.EndsWith("_p", StringComparison.OrdinalIgnoreCase) && folderModels.Contains(stem[..^2]))
            {
                key = stem[..^2]; rel = Path.GetFileName(abs);   // pedName_p.ydd belongs to pedName
            }
            else
            {
                // Fall back to the stem for files that don't carry a folder name next door.
                key = stem; rel = Path.GetFileName(abs);
            }

            if (!grouped.TryGetValue(key, out var list)) grouped[key] = list = new();
            list.Add((abs, rel));
        }

        var groups = new Dictionary<string, Func<PedFiles>>(StringComparer.OrdinalIgnoreCase);
        // Two files that end up with the same relative path inside one group both stay in the
        // list, and the later one wins in the assets dictionary.
        foreach (var (pedName, files) in grouped)
            groups[pedName] = () => ReadFromFolder(files);

        EmitUnits(groups, outFolder, Path.GetFileName(inFolder.TrimEnd('\\', '/')));
    }

    private static PedFiles ReadFromFolder(List<(string Disk, string Rel)> files)
    {
        var assets = new Dictionary<string, byte[]>();
        foreach (var (disk, rel) in files)
        {
            byte[] raw = File.ReadAllBytes(disk);
            // Loose files have to carry their own header. Without it there are no flags to size
            // the body by, so the whole ped fails.
            if (!Services.Rpf.Rsc7.IsResourceFile(raw))
                throw new InvalidDataException(Path.GetFileName(disk) + ": RSC7 file nahi lagti");

            // The payload size comes from the header flags. The file is complete when it is 16
            // bytes longer than the payload.
            long p    = Services.Rpf.Rsc7.PayloadSize(Services.Rpf.Rsc7.SystemFlags(raw), Services.Rpf.Rsc7.GraphicsFlags(raw));
            long want = 16 + p;                        // header + payload

            // Already the full size: the body is uncompressed and goes in as it is.
            // Otherwise the body after the header is deflated and gets inflated here.
            if (raw.Length == want) assets[rel] = raw;
            else
            {
                // want is a long, but an array index can't go past int, so this relies on
                // resources staying under 2 GB.
                byte[] expanded = new byte[want];
                Array.Copy(raw, 0, expanded, 0, 16);
                using var input = new MemoryStream(raw, 16, raw.Length - 16, writable: false);
                using var ds = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress);
                long got = 0;
                // A DeflateStream read can return fewer bytes than asked, so the loop keeps
                // reading until the payload is full or the stream ends.
                while (got < p)
                {
                    int r = ds.Read(expanded, 16 + (int)got, (int)(p - got));
                    if (r <= 0) break;
                    got += r;
                }
                // A stream that ends early leaves a short body, and the ped is reported as failed
                // rather than written truncated.
                if (got != p) throw new InvalidDataException($"{Path.GetFileName(disk)}: {got:N0} bytes khule, {p:N0} chahiye the — file adhoori hai");
                assets[rel] = expanded;
            }
        }

        // Every loose file carries its own header, so there are no separate flags and nothing
        // verbatim.
        return new PedFiles(assets, new Dictionary<string, (uint, uint)>(), new HashSet<string>());
    }

    private static PedFiles ReadFromPack(Services.Rpf.RpfReader inner, List<Services.Rpf.RpfFileEntry> files)
    {
        var assets   = new Dictionary<string, byte[]>();
        var flags    = new Dictionary<string, (uint System, uint Graphics)>();
        var verbatim = new HashSet<string>();
        foreach (var f in files)
        {
            // This reads the raw stored bytes to see whether the header is there. Files without
            // one can't be rebuilt from their own contents.
            if (!Services.Rpf.Rsc7.IsResourceFile(inner.Extract(f, true)))
            {
                // No header to carry the flags: keep the stored block and the entry's own flags.
                assets[f.Path] = inner.ExtractStored(f);
                flags[f.Path] = (f.Field8, f.FieldC);
                verbatim.Add(f.Path);
            }
            else
            {
                byte[] data = inner.Extract(f);
                long want = 16 + Services.Rpf.Rsc7.PayloadSize(f.Field8, f.FieldC);
                // A file whose unpacked size disagrees with its own flags fails the whole ped,
                // rather than producing a unit that would load wrong.
                if (data.Length != want)
                    throw new InvalidDataException($"{f.Name}: {data.Length:N0} bytes nikle, {want:N0} chahiye the");
                assets[f.Path] = data;
            }
        }
        return new PedFiles(assets, flags, verbatim);
    }

    // ── shared: meta stub + naming + one zip per ped ────────────────────────────

    /// <summary>
    /// Everything one ped is made of: the bytes of each file, the stored flags of the files
    /// that carry no RSC7 header of their own, and which of those must go back in exactly
    /// as they were stored.
    /// </summary>
    private sealed record PedFiles(
        Dictionary<string, byte[]> Assets,            // entry path -> bytes
        Dictionary<string, (uint System, uint Graphics)> Flags,   // file -> real values, only where there's no header to read them from
        HashSet<string> Verbatim);                    // exact stored block, not to be unpacked or recompressed

    /// <summary>
    /// Maps a ped's extracted internal name to what to call it, its image, and whether to skip
    /// it or keep its name.
    /// </summary>
    private sealed record MapEntry(string DisplayName, string Image, bool Skip, string Note, bool KeepName = false);

    private static class HarvestMap
    {
        /// <summary>Empty if the file doesn't exist, which every caller has to survive.</summary>
        public static Dictionary<string, MapEntry> Load(string path)
        {
            var map = new Dictionary<string, MapEntry>(StringComparer.OrdinalIgnoreCase);
            // Every caller has to cope with an empty map.
            if (!File.Exists(path)) return map;

            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;

                string note = "";
                int bar = line.IndexOf('#');
                // Text after the first '#' is the note. "vito = Vito = vito_img # from pack 2"
                // gives the note "from pack 2".
                if (bar >= 0) { note = line[(bar + 1)..].Trim(); line = line[..bar].Trim(); }   // trailing description, ignored for parsing

                var parts = line.Split('=', StringSplitOptions.TrimEntries);
                // A line needs a name and at least one '=', otherwise it is ignored. A later line
                // for the same name replaces the earlier one.
                if (parts.Length < 2 || parts[0].Length == 0) continue;

                string pedName = parts[0];
                if (parts[1].Equals("SKIP", StringComparison.OrdinalIgnoreCase))
                    map[pedName] = new MapEntry("", "", Skip: true, note);
                else
                {
                    // "road_07 = Road 7 = road7 = KEEPNAME" gives display "Road 7", image "road7"
                    // and keeps the original name. KEEPNAME is honoured only in the fourth field.
                    bool keep = parts.Length > 3 && parts[3].Equals("KEEPNAME", StringComparison.OrdinalIgnoreCase);
                    map[pedName] = new MapEntry(parts[1], parts.Length > 2 ? parts[2] : "", false, note, keep);
                }
            }
            return map;
        }
    }

    private static void EmitUnits(IReadOnlyDictionary<string, Func<PedFiles>> groups, string outFolder, string sourceLabel)
    {
        Directory.CreateDirectory(outFolder);

        var map = HarvestMap.Load(Path.Combine(AppContext.BaseDirectory, "harvest-map.txt"));
        // Thumbnails are looked up by image stem in this folder, and only when it exists on this
        // machine.
        const string attackers = @"D:\Projects\SyteLor\src\assets\attackers";
        string imgDir = Path.Combine(outFolder, "img");

        Console.WriteLine();
        Console.WriteLine(map.Count > 0
            ? $"map: {map.Count} ped ke naam aur tasveerein mil gayin"
            : "map nahi mili — naam file ke naam se banenge, thumbnail khali");

        Console.WriteLine();
        Console.WriteLine($"{groups.Count} peds mili {sourceLabel} mein");
        Console.WriteLine();

        var models = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = new List<string>();
        int ok = 0, fail = 0, skipped = 0;
        // These header lines match the ones LegacyMap writes, so both produce the same file
        // format.
        var lines = new List<string>
        {
            "# ped-id = pack ke andar ka purana naam",
            "# Plugin ka \"Import from packs\" isay parh kar catalogue mein rakh deta hai,",
            "# aur wahan se naam license tak pohnchta hai (BUILD-SPEC 8.2).",
        };

        // Only ASCII letters, digits and underscores survive.
        string CleanName(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
                if (char.IsAsciiLetterOrDigit(c) || c == '_') sb.Append(c);
            return sb.ToString();
        }

        // Case-insensitive name order means model names are handed out in the same sequence on
        // every run.
        foreach (var (pedName, read) in groups.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var m = map.GetValueOrDefault(pedName);
            if (m?.Skip == true)
            {
                skipped++;
                Console.WriteLine($"  SKIP  {pedName,-30} {m.Note}");
                continue;
            }

            string displayName = m?.DisplayName ?? Pretty(pedName);
            // The id comes from the display name, so renaming a ped in the map gives it a new id
            // and a new zip file.
            string pedId       = Slug(displayName);

            // A ped already written out keeps the model name its ped.json carries, unless that
            // is just its own original name. Falls back to a fresh random name for a new ped.
            // When nothing changed, the version stays as it was instead of being bumped.
            var (existingModel, existingVer, oldAssets) = ReadExistingUnit(Path.Combine(outFolder, pedId + ".zip"));

            // A carried-over model that is only the cleaned original name isn't reused. The ped
            // gets a random name unless KeepName asks for the original.
            bool stableCarried = existingModel.Length > 0
                && !existingModel.Equals(CleanName(pedName), StringComparison.OrdinalIgnoreCase);

            // The order of precedence is: KeepName, then the model already in the zip, then a
            // fresh random name.
            string model = m?.KeepName == true        ? CleanName(pedName)
                         : stableCarried              ? existingModel
                         :                              RandomModel(models);
            // RandomModel has already reserved its own name, so adding it again changes nothing.
            // This line matters for names that came from the other two sources.
            models.Add(model);

            // The ped's preview image, copied out alongside the zips and named with the ped id.
            string thumb = "";
            // The image is copied before the ped's files are read, so a ped that then fails can
            // still leave a thumbnail behind.
            if (m?.Image is { Length: > 0 } stem && Directory.Exists(attackers))
            {
                var src = Directory.GetFiles(attackers, stem + ".*").FirstOrDefault();
                if (src != null)
                {
                    Directory.CreateDirectory(imgDir);
                    thumb = pedId + Path.GetExtension(src);
                    File.Copy(src, Path.Combine(imgDir, thumb), overwrite: true);
                }
            }

            try
            {
                var pf = read();

                // Files kept in a folder are exactly what gets written out as streamed.
                bool inFolder = pf.Assets.Keys.Any(k => k.Contains('/'));              // files in a folder: written as streamed
                bool wasStreamed = pf.Assets.Keys.Any(k => k.EndsWith(".yld", StringComparison.OrdinalIgnoreCase));

                // A ped whose name appears as text inside its own data is renamed by patching
                // that text. KeepName says: take the files as found and leave the name alone.
                bool patchable = pf.Assets.Any(a =>
                    !pf.Verbatim.Contains(a.Key) && IndexOfAscii(a.Value, System.Text.Encoding.ASCII.GetBytes(pedName), 0) >= 0);

                // Renaming inside the data happens only for streamed peds whose old name can
                // actually be found in their own bytes.
                if (wasStreamed && patchable && m?.KeepName != true)
                {
                    // Names shorter than six characters are left alone and a warning is printed
                    // instead. The old name then stays in the data.
                    if (pedName.Length < 6)
                    {
                        // A name this short isn't renamed; say so instead of skipping it silently.
                        Console.WriteLine($"  WARN  {displayName,-22} naam ({pedName}) itna chhota hai ke badla nahi ja sakta");
                    }
                    else
                    {
                        // Same byte length on both sides — a grown buffer would invalidate every
                        // offset recorded before it. Reroll until the length matches.
                        if (model.Length != pedName.Length) { models.Remove(model); model = RandomModel(models, pedName.Length); }

                        int patched = 0;
                        foreach (var k in pf.Assets.Keys.ToList())
                            if (!pf.Verbatim.Contains(k)) patched += PatchName(pf.Assets[k], pedName, model);

                        Console.WriteLine($"  cloth {displayName,-22} naam file ke andar bhi badla — {patched} jagah");
                    }
                }

                // A ped that came out byte-for-byte identical keeps its version — no reason to
                // make every installed copy invalid. A real change bumps the patch number.
                bool unitChanged = oldAssets != null && !SameAssets(oldAssets, pf.Assets, model);
                // A new ped starts at 1.0.0, an unchanged one keeps its version, and a changed one
                // goes from 1.0.3 to 1.0.4.
                string version = unitChanged ? BumpPatch(existingVer) : existingVer.Length > 0 ? existingVer : "1.0.0";
                if (unitChanged) changed.Add($"{displayName}  (v{existingVer} → v{version})");

                WriteUnitZip(outFolder, pedId, displayName, model,
                             "male", inFolder, pf.Assets, pedName, thumb, pedName,
                             version, pf.Flags, pf.Verbatim);
                // Only peds written successfully get a legacy line. Skipped and failed ones are
                // left out.
                lines.Add($"{pedId} = {pedName}");
                ok++;
            }
            catch (Exception e)
            {
                fail++;
                Console.WriteLine($"  FAIL  {pedName,-30} {e.Message}");
            }
        }

        // This overwrites any legacy-map.txt already in the output folder.
        string outFile = Path.Combine(outFolder, "legacy-map.txt");
        File.WriteAllLines(outFile, lines);

        Console.WriteLine();
        Console.WriteLine($"  {ok} zip banayin, {skipped} chhori, {fail} nakaam — {outFolder}");
        if (Directory.Exists(imgDir)) Console.WriteLine($"  {Directory.GetFiles(imgDir).Length} thumbnail — {imgDir}");
        Console.WriteLine($"  legacy-map.txt — {new FileInfo(outFile).Length:N0} bytes");
        if (changed.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine($"  BADLI HUIN ({changed.Count}) — sirf inhi ki zips dobara upload karni hain:");
            foreach (var c in changed) Console.WriteLine("     " + c);
        }
        Console.WriteLine();
        Console.WriteLine("  Ab upload karein:");
        Console.WriteLine(@"     zips + legacy-map.txt  ->  packs/<random-folder>/");
        Console.WriteLine(@"     img\ ka content        ->  packs/img/");
        Console.WriteLine("  Phir admin mein \"Import from packs\". Naam, tasveer, hash, size sab khud bhar jayenge.");
    }

    /// <summary>
    /// Reads a unit zip's ped.json into a manifest entry: id, names, gender, version and
    /// whether it is streamed.
    /// </summary>
    private static Services.Api.ManifestPed ReadUnitMeta(string zipPath)
    {
        using var z = System.IO.Compression.ZipFile.OpenRead(zipPath);
        // A zip without ped.json throws here, which the caller reports.
        using var s = (z.GetEntry("ped.json") ?? throw new InvalidDataException("Is zip mein ped.json nahi hai.")).Open();
        using var doc = System.Text.Json.JsonDocument.Parse(s);
        var root = doc.RootElement;

        // A missing property or a JSON null comes back as an empty string.
        string Str(string name) => root.TryGetProperty(name, out var e) ? e.GetString() ?? "" : "";

        return new Services.Api.ManifestPed
        {
            Id               = Str("id"),
            Name             = Str("displayName"),
            ModelName        = Str("modelName"),
            Gender           = Str("gender"),
            Version          = Str("version"),
            LegacyModel      = Str("legacyModel"),
            IsStreamed       = root.TryGetProperty("isStreamed", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.True,
        };
    }

    /// <summary>What a zip already written holds: its model name, its version and the files.</summary>
    private static (string Model, string Version, Dictionary<string, byte[]>? Assets) ReadExistingUnit(string zipPath)
    {
        if (!File.Exists(zipPath)) return ("", "", null);
        try
        {
            using var z = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var meta = z.GetEntry("ped.json");
            if (meta == null) return ("", "", null);

            string model = "", version = "";
            using (var s = meta.Open())
            using (var doc = System.Text.Json.JsonDocument.Parse(s))
            {
                if (doc.RootElement.TryGetProperty("modelName", out var m)) model = m.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("version", out var v)) version = v.GetString() ?? "";
            }

            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in z.Entries)
            {
                // ped.json, flags.txt and folder entries are left out, so the set can be compared
                // with freshly read files only.
                if (e.FullName == "ped.json" || e.FullName == "flags.txt" || e.FullName.EndsWith('/')) continue;
                using var s = e.Open();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                assets[e.FullName] = ms.ToArray();
            }
            return (model, version, assets);
        }
        catch { return ("", "", null); }
    }

    private static bool SameAssets(Dictionary<string, byte[]> old, Dictionary<string, byte[]> fresh, string model)
    {
        // Normalise the freshly extracted paths to the entry names a zip would use.
        var norm = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (n, b) in fresh)
        {
            // Fresh paths are renamed the way zip entries are named for the model, so the two
            // sides can be compared by key.
            var parts = n.Replace('\\', '/').Split('/');
            norm[parts.Length > 1 ? model + "/" + parts[^1] : model + Path.GetExtension(parts[^1])] = b;
        }
        // A different file count means a change, even when every shared file matches.
        if (old.Count != norm.Count) return false;
        foreach (var (n, b) in norm)
            if (!old.TryGetValue(n, out var o) || !o.AsSpan().SequenceEqual(b)) return false;
        return true;
    }

    /// <summary>1.0.0 → 1.0.1. Anything that isn't three numbers restarts at 1.0.1.</summary>
    private static string BumpPatch(string version)
    {
        var p = (version.Length > 0 ? version : "1.0.0").Split('.');
        // "1.2.9" becomes "1.2.10", an empty string becomes "1.0.1", and "2.0" or "1.0.x" restart
        // at "1.0.1".
        return p.Length == 3 && int.TryParse(p[2], out int n) ? $"{p[0]}.{p[1]}.{n + 1}" : "1.0.1";
    }

    /// <summary>
    /// Only backslash and double quote are escaped. Control characters pass through as they are.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// A fresh model name: 'p' followed by random lowercase letters and digits, up to the
    /// given length, never one already in use.
    /// </summary>
    private static string RandomModel(HashSet<string> used) => RandomModel(used, 9);
    private static string RandomModel(HashSet<string> used, int length)
    {
        const string alpha = "abcdefghijklmnopqrstuvwxyz0123456789";
        string name;
        do
        {
            var sb = new System.Text.StringBuilder(length);
            // The leading 'p' makes sure the name starts with a letter. A length of 1 or less
            // yields just "p".
            sb.Append('p');                                              // leading letter
            while (sb.Length < length) sb.Append(alpha[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alpha.Length)]);
            name = sb.ToString();
        }
        while (!used.Add(name));
        return name;
    }

    /// <summary>Finds `needle` in `data`, starting at `from`.</summary>
    private static int IndexOfAscii(byte[] data, byte[] needle, int from)
    {
        // With an empty needle this returns from. With a needle longer than the data, the loop
        // never runs and the result is -1.
        for (int i = from; i <= data.Length - needle.Length; i++)
        {
            bool hit = true;
            for (int j = 0; j < needle.Length; j++)
                if (data[i + j] != needle[j]) { hit = false; break; }
            if (hit) return i;
        }
        return -1;
    }

    /// <summary>
    /// Rewrites every occurrence of one name as another, in place. Lengths must match —
    /// a grown buffer would move every offset that comes after it.
    /// </summary>
    private static int PatchName(byte[] data, string oldName, string newName)
    {
        byte[] from = System.Text.Encoding.ASCII.GetBytes(oldName);
        byte[] to   = System.Text.Encoding.ASCII.GetBytes(newName);
        // Lengths are compared in ASCII bytes, which is the unit actually written into the data.
        if (from.Length != to.Length) throw new InvalidOperationException("Naam ki lambai barabar honi chahiye.");

        int n = 0;
        int at = IndexOfAscii(data, from, 0);
        while (at >= 0)
        {
            Array.Copy(to, 0, data, at, to.Length);
            n++;
            // The search resumes after the replaced text, so matches never overlap. Replacing "aa"
            // in "aaa" happens once.
            at = IndexOfAscii(data, from, at + from.Length);
        }
        return n;
    }

    private static string Slug(string s)
    {
        var keep = new System.Text.StringBuilder();
        string lower = s.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            // Anything other than an ASCII letter or digit becomes '-'. "Iron Man (Mk 3)" gives
            // "iron-man--mk-3-", which the following steps shorten to "iron-man-mk-3".
            keep.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }
        string t = keep.ToString();
        while (t.Contains("--")) t = t.Replace("--", "-");
        // A name with no letters or digits gives an empty slug, and so a zip named ".zip".
        return t.Trim('-');
    }

    // "road_07_ohuhu" -> "Road 07 Ohuhu" — a readable fallback when the map doesn't know the ped.
    private static string Pretty(string s)
    {
        var words = s.Replace('_', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries guarantees every word has a first character, so w[0] is always valid.
        return string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    private static void MakeUnitZips(string folder)
    {
        string sample = @"E:\GTA 5 Peds Installer\Add On peds\dlcpacks\addonpeds\dlc.rpf";
        if (!File.Exists(sample)) { Console.WriteLine("Sample nahi mila: " + sample); return; }

        var normal   = new Dictionary<string, byte[]>();
        var streamed = new Dictionary<string, byte[]>();

        using (var top   = Services.Rpf.RpfReader.Open(sample))
        using (var inner = Services.Rpf.RpfReader.OpenNested(top, top.Find("peds.rpf")!))
        {
            foreach (var f in inner.Entries.OfType<Services.Rpf.RpfFileEntry>().Where(f => f.IsResource))
            {
                if (f.Path.StartsWith("superman",  StringComparison.OrdinalIgnoreCase)) normal[f.Path]   = inner.Extract(f);
                else if (f.Path.Contains("vito_mafia", StringComparison.OrdinalIgnoreCase)) streamed[f.Path] = inner.Extract(f);
            }
        }

        Directory.CreateDirectory(folder);
        // These test units carry fixed model names. Passing null for originalName prints the
        // detailed block with the SHA-256.
        WriteUnitZip(folder, "test-hero-a", "Test Hero A", "p4c81f7a", "male", false, normal,   null);
        WriteUnitZip(folder, "test-hero-b", "Test Hero B", "p9e26b3d", "male", true,  streamed, null);
    }

    /// <summary>Writes everything to two writers at once — the console and the log file.</summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _first;
        private readonly TextWriter _second;

        public TeeWriter(TextWriter first, TextWriter second)
        {
            _first = first;
            _second = second;
        }

        /// <summary>
        /// The console's encoding is reported as the tee's own. The log file still writes in
        /// whatever encoding its StreamWriter was opened with.
        /// </summary>
        public override System.Text.Encoding Encoding => _first.Encoding;

        /// <summary>
        /// TextWriter's other Write overloads end up calling Write(char) by default, so every form
        /// of output reaches both writers even though only three methods are overridden here.
        /// </summary>
        public override void Write(char value)
        {
            _first.Write(value);
            _second.Write(value);
        }

        public override void Write(string? value)
        {
            _first.Write(value);
            _second.Write(value);
        }

        public override void WriteLine(string? value)
        {
            _first.WriteLine(value);
            _second.WriteLine(value);
        }
    }
}
