/*
 * Runs one pack build from start to finish. It downloads the selected peds, loads and packs them,
 * installs the pack into the game folder, registers it in the update list, installs the in-game
 * menu, then saves a build record and license. Last, it consumes the key if one was given.
 * Progress is reported as one fraction: downloads fill 0.05 to 0.60, and later stages step from
 * 0.62 up to 1.
 */
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;
using PedsBuilder.Services.Rpf;

namespace PedsBuilder.Services;

public sealed record BuildStep(string Text, double Fraction);

public static class BuildJob
{
    public sealed record Result(string PackPath, long PackBytes, string DlcListNote, int PedCount,
        bool MenuInstalled, string MenuProblem, IReadOnlyList<string> NoOldName);

    public static async Task<Result> RunAsync(
        SyteLorApi api, SyteLorConfig config, string gtaPath,
        IReadOnlyList<ManifestPed> selected, string key, string reservation,
        IProgress<BuildStep> progress, CancellationToken ct)
    {
        if (selected.Count == 0) throw new InvalidOperationException("No peds selected.");

        using (var downloader = new PedDownloader())
        {
            // Maps each per-ped report onto the shared bar, with Index counting from 1: with Total
            // 4, Index 2 at Fraction 0.5 gives 0.05 + 0.55 * 1.5 / 4 ≈ 0.256.
            var file = new Progress<DownloadProgress>(p => progress.Report(new BuildStep(
                p.Note.Length > 0 ? $"{p.PedName}  ({p.Index} of {p.Total})  —  {p.Note}" : $"Downloading {p.PedName}  ({p.Index} of {p.Total})",
                0.05 + 0.55 * ((p.Index - 1 + p.Fraction) / p.Total))));
            await downloader.DownloadAllAsync(selected, file, ct);
        }

        progress.Report(new BuildStep("Reading ped files…", 0.62));
        // Reading, packing and installing run on a worker thread. Cancellation is checked only
        // before Install, so once installing starts, the remaining steps run through.
        var (packPath, packBytes, listNote, count, menuOk, menuProblem, noOldName) = await Task.Run(() =>
        {
            var units = PedUnitZip.LoadAll(selected);

            progress.Report(new BuildStep("Building the pack…", 0.70));
            var dlc = DlcPack.Build(units, false);

            ct.ThrowIfCancellationRequested();
            progress.Report(new BuildStep("Installing…", 0.82));
            var path = DlcPack.Install(gtaPath, dlc);

            progress.Report(new BuildStep("Registering the pack with GTA…", 0.88));
            var list = DlcList.Register(Path.Combine(gtaPath, "mods", "update", "update.rpf"));

            progress.Report(new BuildStep("Installing the in-game menu…", 0.91));
            // When the menu files are absent the build still succeeds, and the problem is returned
            // in the result instead of thrown.
            var menu = GameScript.Available
                ? GameScript.Install(gtaPath)
                : new GameScript.InstallResult(false, "The in game menu files are missing from this installer. Please reinstall SyteLor.");

            progress.Report(new BuildStep("Saving build details…", 0.94));
            var installed = selected.Select(p => new InstalledPed
            {
                PedId = p.Id, Version = p.Version, ModelName = p.ModelName, DisplayName = p.Name, LegacyModel = p.LegacyModel,
            }).ToList();

            var record = new BuildRecord
            {
                BuildId = Guid.NewGuid().ToString("N"),
                BuiltAt = DateTime.UtcNow.ToString("o"),
                DeviceId = config.DeviceId,
                Peds = installed,
            };
            record.Save(gtaPath);

            SyteLorPeds.License.Write(config.DeviceId, config.UserId, record.BuildId,
                installed.Select(p => new SyteLorPeds.LicensedPed
                {
                    ModelName = p.ModelName, DisplayName = p.DisplayName, LegacyModel = p.LegacyModel,
                }));

            // Names of peds with no legacy model are collected for the result's NoOldName list.
            var noOld = selected.Where(p => string.IsNullOrWhiteSpace(p.LegacyModel)).Select(p => p.Name).ToList();
            return (path, dlc.LongLength, list, selected.Count, menu.Ok, menu.Problem, noOld);
        }, ct);

        // The key is consumed only when both key and reservation are non-empty, and only after the
        // pack is installed. Any failure there is swallowed, so the result is still returned.
        if (key.Length > 0 && reservation.Length > 0)
        {
            progress.Report(new BuildStep("Finishing up…", 0.97));
            try { await api.ConsumeKeyAsync(key, reservation, selected, ct); }
            catch { /* the pack is installed; a failed tick-off is harmless */ }
        }

        progress.Report(new BuildStep("Done", 1));
        return new Result(packPath, packBytes, listNote, count, menuOk, menuProblem, noOldName);
    }
}
