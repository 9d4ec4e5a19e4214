/*
 * The receiver jobs that run over FTP and Telnet, through EnigmaBoxService.Shared as the settings
 * sync, boot logo and Box Manager views call it, against the receiver stand-in.
 */
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using Xunit;

namespace EnigmaSuite.Tests;

/// <summary>
/// Checks settings download, settings upload, boot logo transfer and the Telnet console against two
/// fixtures, one answering FTP and one answering only Telnet, and checks that each call to the
/// silent address reports failure through its return value instead of throwing. xUnit shares both
/// fixtures across the four tests, and the upload tests change files on them.
/// </summary>
public class BoxServiceFtpTelnetTests : IClassFixture<ReceiverStandIn>, IClassFixture<ReceiverWithoutFtp>
{
    private const string SettingsPath = "/etc/enigma2/settings";

    private readonly ReceiverStandIn _box;
    private readonly ReceiverWithoutFtp _telnetOnlyBox;
    private readonly EnigmaBoxService _service = EnigmaBoxService.Shared;

    public BoxServiceFtpTelnetTests(ReceiverStandIn box, ReceiverWithoutFtp telnetOnlyBox)
    {
        _box = box;
        _telnetOnlyBox = telnetOnlyBox;
    }

    [Fact]
    public async Task FetchSettings_ReadsTheFileOverFtp_OrOverTelnetWhenFtpDoesNotAnswer()
    {
        // The expected values are parsed from the fixture's own file, and the Telnet result is
        // compared with the same value, so both fixtures must hold the same settings file.
        var expected = SettingsParser.Shared.Parse(_box.ReadFile(SettingsPath));

        var overFtp = await _service.FetchBoxSettingsAsync(_box.Ip);
        var overTelnet = await _service.FetchBoxSettingsAsync(_telnetOnlyBox.Ip);

        Assert.NotNull(overFtp);
        Assert.Equal(expected, overFtp);
        Assert.Equal("vusolo4k", overFtp["CONFIG.MISC.BOXTYPE"]);
        Assert.Equal(expected, overTelnet);
        Assert.Null(await _service.FetchBoxSettingsAsync(ReceiverStandIn.Silent));
    }

    [Fact]
    public async Task UploadSettings_WritesTheMergedFileBetweenInit4AndInit3()
    {
        var merged = SettingsParser.Shared.Parse(_box.ReadFile(SettingsPath));
        merged["config.osd.language"] = "en_GB";
        merged["config.usage.show_spinner"] = "false";

        Assert.True(await _service.UploadBoxSettingsAsync(_box.Ip, merged));

        Assert.Equal(merged, SettingsParser.Shared.Parse(_box.ReadFile(SettingsPath)));
        var log = _box.Log().ToList();
        // IndexOf gives -1 for a missing line, so this fails if either line is absent or if init 4
        // comes after init 3.
        Assert.InRange(log.IndexOf("init 4"), 0, log.IndexOf("init 3") - 1);
        Assert.False(await _service.UploadBoxSettingsAsync(ReceiverStandIn.Silent, merged));

        // Without FTP the write fails, yet init 4 and init 3 each ran exactly once and in that
        // order, so init 3 still runs after a failed write.
        Assert.False(await _service.UploadBoxSettingsAsync(_telnetOnlyBox.Ip, merged));
        Assert.Equal(new[] { "init 4", "init 3" }, _telnetOnlyBox.Log().Where(line => line.StartsWith("init")));
    }

    [Fact]
    public async Task Bootlogo_UploadThenDownloadGivesTheSameBytes()
    {
        byte[] mvi = new byte[3000];
        // A fixed seed gives the same 3000 bytes on every run.
        new Random(7).NextBytes(mvi);
        string dir = EnigmaImageDistro.OpenATV.BootlogoPath();
        string file = BootlogoType.BootlogoWait.FileName();

        Assert.True(await _service.UploadBootlogoAsync(_box.Ip, mvi, dir, file));
        Assert.Equal(mvi, await _service.DownloadBootlogoAsync(_box.Ip, dir, file));

        Assert.False(await _service.UploadBootlogoAsync(ReceiverStandIn.Silent, mvi, dir, file));
        Assert.Null(await _service.DownloadBootlogoAsync(ReceiverStandIn.Silent, dir, file));
    }

    [Fact]
    public async Task TelnetConsole_LogsInAsRootAndReturnsTheOutput()
    {
        string output = await _service.ExecuteTelnetCommandAsync(_box.Ip, "uname -a", 23, 6000);

        Assert.Contains("Linux", output);
        Assert.Contains("login root", _box.Log());
        // A failed connection comes back as this returned message, not as an exception.
        Assert.Equal("Virhe: Yhteys Telnet-porttiin 23 epäonnistui.",
            await _service.ExecuteTelnetCommandAsync(ReceiverStandIn.Silent, "uname -a", 23, 6000));
    }
}
