/*
 * Tests Program's file helpers (local version reading, SHA-256 hex digest and patch extraction)
 * against files in a temp folder of their own. xUnit makes a new instance for each test, so the
 * constructor gives each test a fresh empty folder and Dispose deletes it with everything in it.
 * MakeZip builds the archives in memory, and LauncherTests also uses it for the patches it serves.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public class RulesTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each instance gets a folder of its
    /// own.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "PrireviaRules_" + Guid.NewGuid().ToString("N"));

    public RulesTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ReadLocalVersionTrimsAndCountsMissingOrUnparsableAsZero()
    {
        string install = Path.Combine(dir, "install");
        Directory.CreateDirectory(install);
        Assert.Equal(0, Program.ReadLocalVersion(install));
        File.WriteAllText(Path.Combine(install, Program.VersionFile), "abc");
        Assert.Equal(0, Program.ReadLocalVersion(install));
        // Spaces and the CRLF around the number are trimmed, so this reads as 7.
        File.WriteAllText(Path.Combine(install, Program.VersionFile), " 7\r\n");
        Assert.Equal(7, Program.ReadLocalVersion(install));
    }

    [Fact]
    public void Sha256GivesTheDigestAsHexDigits()
    {
        string file = Path.Combine(dir, "abc.bin");
        File.WriteAllText(file, "abc", Encoding.ASCII);
        // This is the well-known SHA-256 of "abc", written as uppercase hex with no separators.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Program.Sha256(file));
    }

    [Fact]
    public void ExtractPatchMakesFoldersOverwritesAndSkipsLauncherAndVersionFile()
    {
        string install = Path.Combine(dir, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        string zip = Path.Combine(dir, "patch.zip");
        // "data/" ends in a slash, so it is a directory entry with no content. "sub/PRIREVIA.EXE"
        // and "sub/version.txt" check that the skipping also applies in subfolders and, for the
        // launcher, in other letter case. Since every entry under sub is skipped, no sub folder
        // should appear.
        File.WriteAllBytes(zip, MakeZip("data/", "data/deep/new.txt", "old.txt", "Prirevia.exe", "version.txt", "sub/PRIREVIA.EXE", "sub/version.txt"));

        Program.ExtractPatch(zip, install);

        Assert.True(Directory.Exists(Path.Combine(install, "data")));
        Assert.Equal("data/deep/new.txt", File.ReadAllText(Path.Combine(install, "data", "deep", "new.txt")));
        Assert.Equal("old.txt", File.ReadAllText(Path.Combine(install, "old.txt")));
        Assert.False(File.Exists(Path.Combine(install, "Prirevia.exe")));
        Assert.False(File.Exists(Path.Combine(install, "version.txt")));
        Assert.False(Directory.Exists(Path.Combine(install, "sub")));
    }

    [Fact]
    public void ExtractPatchRejectsAnEntryOutsideTheInstallFolder()
    {
        string install = Path.Combine(dir, "Game");
        Directory.CreateDirectory(install);
        string zip = Path.Combine(dir, "patch.zip");
        // "Game2" starts with the same text as "Game", so this entry checks that a sibling folder
        // is not taken to be inside the install folder.
        File.WriteAllBytes(zip, MakeZip("../Game2/evil.txt"));

        Assert.ThrowsAny<Exception>(() => Program.ExtractPatch(zip, install));
        Assert.False(Directory.Exists(Path.Combine(dir, "Game2")));
    }

    // Each entry holds its own name, so a test can tell which entry a file came from.
    internal static byte[] MakeZip(params string[] entries)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (string name in entries)
            {
                ZipArchiveEntry entry = archive.CreateEntry(name);
                // Directory entries stay empty. Every other entry gets its own name as its
                // content.
                if (name.EndsWith("/")) continue;
                using (var writer = new StreamWriter(entry.Open()))
                    writer.Write(name);
            }
        }
        // ToArray is called after the archive is disposed, because ZipArchive writes the central
        // directory only on dispose, and a closed MemoryStream still allows ToArray.
        return stream.ToArray();
    }
}
