/*
 * The settings sync view's package job: ExtractSettingsAsync on a zip, a tar.gz, a rootfs folder
 * and a plain settings file that the test makes, then CreateVirtualBox on the result.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using Xunit;

namespace EnigmaSuite.Tests;

/// <summary>
/// Each test gets a fresh instance of this class, since xunit creates one per test case, so every
/// run, including each of the four Theory cases, writes into its own temp directory and Dispose
/// deletes it with everything inside.
/// </summary>
public class RootfsPackageServiceTests : IDisposable
{
    /// <summary>
    /// The four keys set what the package tests expect: a count of 4, the solo4k model from
    /// boxtype, OpenPLi from the openpli key, and one satellite tuner (slot 0) plus one cable tuner
    /// (slot 1).
    /// </summary>
    private const string Settings =
        "config.misc.boxtype=vusolo4k\n" +
        "config.plugins.openpli.enabled=true\n" +
        "config.Nims.0.dvbs.configMode=simple\n" +
        "config.Nims.1.cable.scan_type=bands\n";

    private readonly string _dir = Directory.CreateTempSubdirectory("enigmasuite-pkg").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string MakeFolder()
    {
        string root = Path.Combine(_dir, "rootfs");
        Directory.CreateDirectory(Path.Combine(root, "etc", "enigma2"));
        File.WriteAllText(Path.Combine(root, "etc", "enigma2", "settings"), Settings);
        return root;
    }

    private string MakeZip()
    {
        string path = Path.Combine(_dir, "backup.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // readme.txt is a decoy that also holds a key=value line, so the expected count of 4 shows
        // that only the rootfs/etc/enigma2/settings entry was read.
        using (var w = new StreamWriter(zip.CreateEntry("readme.txt").Open())) w.Write("not=this");
        using (var w = new StreamWriter(zip.CreateEntry("rootfs/etc/enigma2/settings").Open())) w.Write(Settings);
        return path;
    }

    private string MakeTarGz()
    {
        string path = Path.Combine(_dir, "backup.tar.gz");
        using var file = File.Create(path);
        using var gz = new GZipStream(file, CompressionLevel.Fastest);
        using var tar = new TarWriter(gz);
        tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./etc/enigma2/settings"));
        var entry = new PaxTarEntry(TarEntryType.RegularFile, "./etc/enigma2/settings")
        {
            DataStream = new MemoryStream(Encoding.UTF8.GetBytes(Settings))
        };
        // This entry's path starts with ./ while the zip's starts with rootfs/, so the archive
        // cases cover two path shapes.
        tar.WriteEntry(entry);
        return path;
    }

    private string MakePlain()
    {
        string path = Path.Combine(_dir, "settings");
        File.WriteAllText(path, Settings);
        return path;
    }

    [Theory]
    [InlineData("folder")]
    [InlineData("zip")]
    [InlineData("tar.gz")]
    [InlineData("plain")]
    public async Task ExtractSettings_ReadsEachPackageKind_AndListsItAsABox(string kind)
    {
        // Any kind not named above, here "plain", falls through to a bare settings file.
        string path = kind switch
        {
            "folder" => MakeFolder(),
            "zip" => MakeZip(),
            "tar.gz" => MakeTarGz(),
            _ => MakePlain()
        };

        var info = await RootfsPackageService.Shared.ExtractSettingsAsync(path);
        Assert.NotNull(info);
        Assert.Equal(4, info.Settings.Count);
        // The upper-case key finds the value only because parsed keys fold case, as
        // SettingsParserTests checks.
        Assert.Equal("simple", info.Settings["CONFIG.NIMS.0.DVBS.CONFIGMODE"]);

        var box = RootfsPackageService.Shared.CreateVirtualBox(info);
        Assert.Equal("Vu+ solo4k (Paketti)", box.Name);
        Assert.Equal("package://" + Path.GetFileName(path), box.Ip);
        Assert.Equal(0, box.Port);
        Assert.True(box.IsOnline);
        Assert.Equal("Vu+ solo4k", box.Model);
        Assert.Equal("OpenPLi", box.Distro);
        Assert.Equal(new[] { TunerFamily.Satellite, TunerFamily.Cable }, box.Tuners.Select(t => t.Family));
    }

    [Fact]
    public async Task ExtractSettings_GivesNullForMissingPathsUnknownKindsAndArchivesWithoutSettings()
    {
        string other = Path.Combine(_dir, "picture.png");
        File.WriteAllText(other, Settings);
        string emptyZip = Path.Combine(_dir, "empty.zip");
        // This zip has an entry under etc/enigma2 but none named settings, so its null result
        // shows that a package needs that exact file.
        using (var zip = ZipFile.Open(emptyZip, ZipArchiveMode.Create)) zip.CreateEntry("etc/enigma2/other");

        Assert.Null(await RootfsPackageService.Shared.ExtractSettingsAsync(Path.Combine(_dir, "missing.zip")));
        // picture.png holds the same text as the plain settings file, so its null result shows
        // that the file's name, not its content, decides whether it is read.
        Assert.Null(await RootfsPackageService.Shared.ExtractSettingsAsync(other));
        Assert.Null(await RootfsPackageService.Shared.ExtractSettingsAsync(emptyZip));
    }

    [Fact]
    public async Task ExtractSettings_WithoutModelKeysNamesTheModelFromTheFileName()
    {
        // The package has no boxtype or distro keys, so the model can come only from this file
        // name.
        string path = Path.Combine(_dir, "vu_hd51_20260513_full.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("settings").Open())) w.Write("config.Nims.0.dvbs.configMode=simple\n");

        var info = await RootfsPackageService.Shared.ExtractSettingsAsync(path);

        Assert.NotNull(info);
        // The expected name drops .zip, turns the leading vu_ into "Vu+" and the other underscores
        // into spaces.
        Assert.Equal("Vu+ hd51 20260513 full", info.ModelName);
        // Without a distro key, "Enigma2" is the fallback.
        Assert.Equal("Enigma2", info.DistroName);
    }
}
