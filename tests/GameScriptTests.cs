/*
 * Checks that GameScript.Install copies the SyteLorPeds library into the game folder's scripts
 * directory, and that it reports a failure in its result rather than throwing. The copied DLL is
 * inspected through System.Reflection.Metadata, without loading it, for the License type and a
 * .NET Framework 4.8 target. TargetFramework reads that target string out of the assembly's custom
 * attribute blob.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using PedsBuilder.Services.Peds;

namespace PedsBuilder.Tests;

public class GameScriptTests
{
    [Fact]
    public void InstallWritesTheNet48LibraryIntoScripts()
    {
        Assert.True(GameScript.Available);
        var gta = Path.Combine(TestSetup.Home, "gta-script");

        var result = GameScript.Install(gta);

        Assert.True(result.Ok, result.Problem);
        // PEReader reads the file's metadata tables without loading the assembly into the test
        // process.
        using var pe = new PEReader(File.OpenRead(Path.Combine(gta, "scripts", "SyteLorPeds.dll")));
        var md = pe.GetMetadataReader();
        Assert.Contains(md.TypeDefinitions, h =>
        {
            var t = md.GetTypeDefinition(h);
            return md.GetString(t.Namespace) == "SyteLorPeds" && md.GetString(t.Name) == "License";
        });
        Assert.Equal(".NETFramework,Version=v4.8", TargetFramework(md));
    }

    [Fact]
    public void InstallReportsAFolderItCannotCreate()
    {
        var gta = Directory.CreateDirectory(Path.Combine(TestSetup.Home, "gta-script-blocked")).FullName;
        // A plain file named "scripts" stops Install from creating the folder of that name.
        File.WriteAllText(Path.Combine(gta, "scripts"), "a file where the folder should be");

        var result = GameScript.Install(gta);

        Assert.False(result.Ok);
        Assert.NotEmpty(result.Problem);
    }

    /// <summary>The first argument of the assembly's TargetFrameworkAttribute.</summary>
    static string? TargetFramework(MetadataReader md)
    {
        foreach (var h in md.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attr = md.GetCustomAttribute(h);
            // Attributes built with a constructor defined inside the assembly itself have a
            // MethodDefinition handle and are skipped; TargetFrameworkAttribute comes from another
            // assembly, so its constructor is a MemberReference.
            if (attr.Constructor.Kind != HandleKind.MemberReference) continue;
            var parent = md.GetMemberReference((MemberReferenceHandle)attr.Constructor).Parent;
            if (parent.Kind != HandleKind.TypeReference
                || md.GetString(md.GetTypeReference((TypeReferenceHandle)parent).Name) != "TargetFrameworkAttribute") continue;
            var blob = md.GetBlobReader(attr.Value);
            blob.ReadUInt16();   // the 0x0001 prolog every attribute blob starts with
            // The constructor's one string argument, such as ".NETFramework,Version=v4.8".
            return blob.ReadSerializedString();
        }
        return null;
    }
}
