using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PedsBuilder.Services.Rpf;

/// <summary>
/// Reads and writes the dlcpacks list the game is given at startup.
///
/// A pack that is not in the list is not loaded by the game. The list lives inside
/// update.rpf, so it is read out as a whole, edited, and written back.
/// </summary>
public static class DlcList
{
    /// <summary>The file inside update.rpf that holds the list.</summary>
    public const string InnerPath = "common/data/dlclist.xml";

    /// <summary>The pack name we register.</summary>
    public const string PackName = "custom_peds";

    /// <summary>
    /// Readable false means Xml is null and Problem holds the reason. Present is only meaningful
    /// when Readable is true.
    /// </summary>
    public sealed record Status(bool Present, bool Readable, string Problem, string? Xml);

    /// <summary>Is the pack registered, and what does the list look like inside.</summary>
    public static Status Check(string updateRpfPath)
    {
        try
        {
            using var rpf = RpfReader.Open(updateRpfPath);
            var entry = rpf.Find(InnerPath);
            if (entry == null)
            {
                return new Status(false, false,
                    $"'{InnerPath}' was not found in the archive.", null);
            }
            var xml = rpf.ExtractText(entry);
            return new Status(HasOurEntry(xml), true, "", xml);
        }
        catch (Exception ex)
        {
            return new Status(false, false, ex.Message, null);
        }
    }

    /// <summary>Registers the pack. Returns a one-line summary of what it did.</summary>
    public static string Register(string updateRpfPath)
    {
        // An unreadable archive throws before any backup or write happens.
        var status = Check(updateRpfPath);
        if (!status.Readable)
        {
            throw new InvalidOperationException(status.Problem);
        }
        // An existing entry returns here before the backup, so a pack that is already registered
        // never touches the backup or the archive.
        if (status.Present)
        {
            return "Already registered.";
        }

        var original = status.Xml!;
        // The backup is written before the archive is patched, so a failed patch still leaves the
        // original saved.
        SaveBackup(original);

        // Insert throws InvalidDataException when the list has no closing Paths tag. This happens
        // after the backup but before any write to the archive.
        var edited = Insert(original);
        var bytes = new UTF8Encoding(true).GetBytes(edited);
        RpfPatcher.ReplaceFile(updateRpfPath, InnerPath, bytes);
        return "Registered.";
    }

    /// <summary>Puts the list back to what it was before Register ran.</summary>
    public static string Rollback(string updateRpfPath)
    {
        if (!File.Exists(BackupPath))
        {
            throw new FileNotFoundException(
                "No backup was found, so this cannot be undone.", BackupPath);
        }
        var bytes = File.ReadAllBytes(BackupPath);
        // The backup bytes are written back unchanged, including the byte order mark that
        // SaveBackup wrote.
        RpfPatcher.ReplaceFile(updateRpfPath, InnerPath, bytes);
        return "Rolled back to the original file.";
    }

    private static string BackupPath => Path.Combine(AppPaths.Root, "dlclist.original.xml");

    // Register only gets here while our entry is missing, so the backup is never a copy of
    // our own edit. It is written each time, so a list a game update has changed since an
    // earlier Register is the one Rollback puts back.
    private static void SaveBackup(string xml)
    {
        AppPaths.EnsureCreated();
        File.WriteAllText(BackupPath, xml, new UTF8Encoding(true));
    }

    private static bool HasOurEntry(string xml)
    {
        // 'dlcpacks:/custom_peds/' and 'dlcpacks:/custom_peds' both count,
        // so the trailing slash is not part of the match.
        var escaped = Regex.Escape(PackName);
        // The match ignores case, and one or more slashes of either kind count. So
        // "DLCPACKS:\\custom_peds" is also treated as registered. Another pack whose name starts
        // with ours, such as "custom_peds2", is not.
        return Regex.IsMatch(xml, $@"dlcpacks:[\\/]+{escaped}(?![\w-])[\\/]*",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns the file with our entry inside &lt;Paths&gt;, using the same
    /// indentation and slash as the entries already there.
    /// </summary>
    private static string Insert(string xml)
    {
        // LastIndexOf finds the final closing tag. The new entry therefore goes into the last
        // Paths block if there are several.
        var close = xml.LastIndexOf("</Paths>", StringComparison.OrdinalIgnoreCase);
        if (close < 0)
        {
            throw new InvalidDataException(
                "Your GTA 5 files are not in the expected shape. Please repair the game, then try again.");
        }

        // Copy the indentation and slash of the last existing entry.
        var before = xml[..close];
        var last = Regex.Matches(before, @"([ \t]*)<[Ii]tem>dlcpacks:([\\/])").LastOrDefault();
        // With no existing dlcpacks entry to copy, this falls back to 16 spaces and a forward
        // slash.
        var indent = last?.Groups[1].Value ?? "                ";
        var slash = last?.Groups[2].Value ?? "/";

        // Any CRLF anywhere makes the whole file count as CRLF, so the new line matches the file's
        // existing style.
        var newline = xml.Contains("\r\n") ? "\r\n" : "\n";
        var item = $"{indent}<Item>dlcpacks:{slash}{PackName}{slash}</Item>{newline}";

        // Put it on a line of its own, whatever was there before.
        var lineStart = xml.LastIndexOf(newline, close, StringComparison.Ordinal);
        // This is the start of the line holding the closing tag. For "\n    </Paths>", the item
        // goes before those four spaces, so the tag keeps its own indentation. With no newline
        // before the tag, the item goes directly in front of it.
        var insertAt = lineStart < 0 ? close : lineStart + newline.Length;

        return xml[..insertAt] + item + xml[insertAt..];
    }
}
