/*
 * View model for one ped in the pick list, wrapping a manifest ped with its library and any
 * installed version. It derives the display text, badge, colour, download footnote and search
 * match. Only selection and visibility raise change notifications. Build flattens every library's
 * peds into rows and preselects them from the installed build and the last selection.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;

namespace PedsBuilder.Ui;

public sealed class PedRow : INotifyPropertyChanged
{
    public required ManifestPed Ped { get; init; }
    public required string LibraryName { get; init; }
    public required string LibraryId { get; init; }
    public string InstalledVersion { get; set; } = "";

    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Locked peds can never be selected, so setting true on a locked row stores false.
            var v = value && !IsLocked;
            if (_selected == v) return;
            _selected = v;
            Raise();
        }
    }

    private bool _visible = true;
    public bool IsVisible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Raise();
        }
    }

    public string Name => Ped.Name;
    public string SizeText => Format(Ped.SizeBytes);
    public string Thumbnail => Ped.Thumbnail;
    public bool IsLocked => Ped.Locked;
    public string TagLabel => Ped.TagLabel;
    public bool HasTag => Ped.TagLabel.Length > 0;
    public string Initial => Ped.Name.Length > 0 ? Ped.Name[..1].ToUpperInvariant() : "?";

    public bool IsInstalled => InstalledVersion.Length > 0;
    /// <summary>
    /// Any difference from the manifest version counts as an update, even when the manifest version
    /// is older.
    /// </summary>
    public bool HasUpdate => IsInstalled && InstalledVersion != Ped.Version;

    /// <summary>
    /// Locked takes priority over update, and update over installed; otherwise the badge is NEW.
    /// Locked and update share the same amber brush.
    /// </summary>
    public string Badge => IsLocked ? "PRO" : HasUpdate ? "UPDATE" : IsInstalled ? "INSTALLED" : "NEW";

    public Brush BadgeBrush => IsLocked
        ? new SolidColorBrush(Color.FromRgb(245, 166, 35))
        : HasUpdate
            ? new SolidColorBrush(Color.FromRgb(245, 166, 35))
            : IsInstalled
                ? new SolidColorBrush(Color.FromRgb(52, 211, 153))
                : new SolidColorBrush(Color.FromRgb(139, 139, 153));

    bool? _cached;
    /// <summary>
    /// The cache check runs once and is remembered. PrimeCache recomputes and overwrites it, and
    /// neither raises a change notification.
    /// </summary>
    public bool IsCached => _cached ??= !IsLocked && PedDownloader.IsCached(Ped);

    internal void PrimeCache() => _cached = !IsLocked && PedDownloader.IsCached(Ped);
    public string FootNote => IsLocked ? "Pro plan only"
        : IsCached ? "Ready — already downloaded"
        : $"{SizeText} to download";

    public bool Matches(string query) =>
        query.Length == 0 ||
        Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        LibraryName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        TagLabel.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses 1024-based units, with one decimal only for GB: 1,572,864 bytes gives 2 MB because 1.5
    /// is rounded by N0, and 1,536 bytes gives 2 KB.
    /// </summary>
    public static string Format(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):N1} GB"
        : bytes >= 1024L * 1024 ? $"{bytes / (1024.0 * 1024):N0} MB"
        : bytes >= 1024 ? $"{bytes / 1024.0:N0} KB"
        : $"{bytes} B";

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public static List<PedRow> Build(Manifest manifest, BuildRecord installed, IEnumerable<string> lastSelection)
    {
        // Ids compare ignoring case, and a record listing the same id twice makes ToDictionary
        // throw.
        var byId = installed.Peds.ToDictionary(p => p.PedId, p => p.Version, StringComparer.OrdinalIgnoreCase);
        var remember = lastSelection.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Ped is set before IsSelected in each initializer, so the setter's lock check sees the
        // right ped. Installed and remembered peds start selected only if unlocked.
        return manifest.Libraries.SelectMany(lib => lib.Peds.Select(p => new PedRow
        {
            Ped = p,
            LibraryName = lib.Name,
            LibraryId = lib.Id,
            InstalledVersion = byId.TryGetValue(p.Id, out var v) ? v : "",
            IsSelected = !p.Locked && (byId.ContainsKey(p.Id) || remember.Contains(p.Id)),
        })).ToList();
    }
}
