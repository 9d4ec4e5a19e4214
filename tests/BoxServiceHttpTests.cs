/*
 * The receiver jobs that run over the web API, through EnigmaBoxService.Shared as the views call
 * it, against the receiver stand-in: box status, power menu, remote keys, message to the TV, now
 * playing, timers, AutoTimer rules, recordings, channels and the guide.
 */
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using Xunit;

namespace EnigmaSuite.Tests;

/// <summary>
/// Drives the web API calls of EnigmaBoxService against one ReceiverStandIn instance that xUnit
/// shares across all tests in the class. Each parsed result is checked against the data that
/// fixture serves. Several tests change that data by zapping, adding and deleting timers, or
/// deleting a rule or a recording. Most tests also check that a call to the silent address, or for
/// an item already gone, returns false, null or an invalid result instead of throwing.
/// </summary>
public class BoxServiceHttpTests : IClassFixture<ReceiverStandIn>
{
    /// <summary>
    /// Service references used as channel ids; Zdf is both the channel zapped to and the one looked
    /// up in the guide.
    /// </summary>
    private const string DasErste = "1:0:19:283D:3FB:1:C00000:0:0:0:";
    private const string Zdf = "1:0:19:2B66:3F3:1:C00000:0:0:0:";

    private readonly ReceiverStandIn _box;
    private readonly EnigmaBoxService _service = EnigmaBoxService.Shared;

    public BoxServiceHttpTests(ReceiverStandIn box) => _box = box;

    [Fact]
    public async Task BoxStatus_GivesModelDistroTunerFamiliesAndDisk()
    {
        var info = await _service.QueryBoxInfoAsync(_box.Ip, 80);

        Assert.True(info.IsValid);
        Assert.Equal("solo4k", info.Model);
        Assert.Equal("OpenATV 7.4", info.Distro);
        // The fixture reports three tuners, one satellite and two cable, and the letters follow
        // their order.
        Assert.Equal(new[] { TunerFamily.Satellite, TunerFamily.Cable, TunerFamily.Cable }, info.Tuners.Select(t => t.Family));
        Assert.Equal(new[] { "A", "B", "C" }, info.Tuners.Select(t => t.ShortLetter));
        Assert.Equal("812.4 GB vapaana (yht. 931.5 GB)", info.HddCapacity);
        Assert.Equal("3d 4:05", info.Uptime);

        // The overload without a port still returns an object; a silent box gives IsValid false
        // and an empty tuner list instead of null.
        var silent = await _service.QueryBoxInfoAsync(ReceiverStandIn.Silent);
        Assert.False(silent.IsValid);
        Assert.Empty(silent.Tuners);
    }

    [Fact]
    public async Task PowerMenuRemoteKeysAndMessages_ReachTheBox()
    {
        Assert.True(await _service.SetPowerStateAsync(_box.Ip, 2));
        Assert.True(await _service.SendRemoteKeyAsync(_box.Ip, "KEY_OK"));
        Assert.True(await _service.SendRemoteKeyAsync(_box.Ip, "KEY_RED"));
        Assert.True(await _service.SendMessageToTVAsync(_box.Ip, "Hei & hello?", 15));

        // The log must hold exactly these four entries in this order. The message keeps its & and
        // ? unchanged, and type=1 comes from the service because the test does not pass it.
        Assert.Equal(new[] { "power 2", "key 352", "key 398", "message type=1 timeout=15 Hei & hello?" }, _box.Log());
        Assert.False(await _service.SendRemoteKeyAsync(ReceiverStandIn.Silent, "KEY_OK"));
        Assert.False(await _service.SetPowerStateAsync(ReceiverStandIn.Silent, 0));
    }

    [Fact]
    public async Task NowPlaying_AfterZapReportsThatChannelAndTheEventOnAir()
    {
        Assert.True(await _service.ZapToChannelAsync(_box.Ip, Zdf));
        var (channel, title, description, begin, duration) = await _service.FetchNowPlayingAsync(_box.Ip);

        Assert.Equal("ZDF HD", channel);
        Assert.Equal("heute journal", title);
        Assert.Equal("Nachrichten", description);
        double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The current Unix time must fall between the event's begin and its end, so the reported
        // event is the one on air.
        Assert.InRange(now, begin, begin + duration);

        Assert.False(await _service.ZapToChannelAsync(_box.Ip, "1:0:1:DEAD:0:0:0:0:0:0:"));
        // A rejected zap to an unknown reference leaves the previous channel playing.
        Assert.Equal("ZDF HD", (await _service.FetchNowPlayingAsync(_box.Ip)).ChannelName);
    }

    [Fact]
    public async Task Timers_ListAddFromTheGuideAndDelete()
    {
        var before = await _service.FetchTimersAsync(_box.Ip, 80);
        // Assert.Single also returns the only timer, so the fixture starts with exactly one.
        Assert.Equal("Sportschau", Assert.Single(before).Name);

        var ev = (await _service.FetchEPGAsync(_box.Ip, Zdf, 80)).Single();
        Assert.True(await _service.AddTimerAsync(_box.Ip, ev.SRef, ev.BeginTimestamp, ev.BeginTimestamp + ev.Duration, ev.Title, ev.Description, 80));

        var timers = await _service.FetchTimersAsync(_box.Ip, 80);
        Assert.Equal(new[] { "heute journal", "Sportschau" }, timers.Select(t => t.Name));
        // The added timer ends at begin plus the event's duration, as passed to AddTimerAsync.
        Assert.Equal(ev.BeginTimestamp + ev.Duration, timers[0].End);
        Assert.Equal(Zdf, timers[0].SRef);

        var added = timers[0];
        Assert.True(await _service.DeleteTimerAsync(_box.Ip, added.SRef, added.Begin, added.End, 80));
        // Deleting the same timer again reports false, since it no longer exists.
        Assert.False(await _service.DeleteTimerAsync(_box.Ip, added.SRef, added.Begin, added.End, 80));
        Assert.Equal("Sportschau", Assert.Single(await _service.FetchTimersAsync(_box.Ip, 80)).Name);
    }

    [Fact]
    public async Task AutoTimerRules_ListFromTheXmlAndDelete()
    {
        var rules = await _service.FetchAutoTimersAsync(_box.Ip, 80);

        Assert.Equal(new[] { "1", "2" }, rules.Select(r => r.RuleId));
        Assert.Equal("Tatort", rules[0].Name);
        // The ampersand arrives as a plain character in both the name and the match text.
        Assert.Equal("Dokumentation & Reportage", rules[1].Name);
        Assert.Equal("Dokumentation & Reportage", rules[1].Match);

        Assert.True(await _service.DeleteAutoTimerAsync(_box.Ip, "1", 80));
        Assert.False(await _service.DeleteAutoTimerAsync(_box.Ip, "1", 80));
        Assert.Equal("2", Assert.Single(await _service.FetchAutoTimersAsync(_box.Ip, 80)).RuleId);
    }

    [Fact]
    public async Task Recordings_ListNewestFirstPlayAndDelete()
    {
        var movies = await _service.FetchMoviesAsync(_box.Ip, 80);

        Assert.Equal(new[] { "heute", "Tatort" }, movies.Select(m => m.Name));
        // 2147483648 is one more than int.MaxValue, so this size only survives if it is kept as a
        // long.
        Assert.Equal(2147483648L, movies[1].Filesize);
        var box = new EnigmaBox { Ip = _box.Ip, Port = 80 };
        // The stream address uses port 8001 even though the box's web port is 80.
        Assert.Equal($"http://{_box.Ip}:8001/{movies[0].Id}", box.StreamUrl(movies[0].Id));

        Assert.True(await _service.DeleteMovieAsync(_box.Ip, movies[1].Id, 80));
        Assert.False(await _service.DeleteMovieAsync(_box.Ip, movies[1].Id, 80));
        Assert.Equal("heute", Assert.Single(await _service.FetchMoviesAsync(_box.Ip, 80)).Name);
    }

    [Fact]
    public async Task Channels_BouquetsTheirChannelsAllChannelsAndTheGuide()
    {
        var bouquets = await _service.FetchBouquetsAsync(_box.Ip, false, 80);
        Assert.Equal(new[] { "Favourites (TV)", "Cable" }, bouquets.Select(b => b.Name));

        var favourites = await _service.FetchChannelsAsync(_box.Ip, bouquets[0].Id, 80);
        Assert.Equal(new[] { "Das Erste HD", "ZDF HD" }, favourites.Select(c => c.Name));
        Assert.Equal(DasErste, favourites[0].Id);
        // An unknown bouquet gives an empty list, not null.
        Assert.Empty(await _service.FetchChannelsAsync(_box.Ip, "1:7:1:0:0:0:0:0:0:0:FROM BOUQUET \"none\"", 80));

        var all = await _service.FetchAllChannelsAsync(_box.Ip, false, 80);
        // Exact sequence equality shows each channel appears once, including one that is not in
        // Favourites.
        Assert.Equal(new[] { "Das Erste HD", "ZDF HD", "Yle TV1" }, all.Select(c => c.Name));

        var guide = await _service.FetchEPGAsync(_box.Ip, DasErste, 80);
        Assert.Equal(new[] { "Tagesschau", "Sportschau" }, guide.Select(e => e.Title));
        Assert.Equal(new[] { 101, 102 }, guide.Select(e => e.Id));
        Assert.Equal("Die Nachrichten des Tages", guide[0].LongDescription);
        Assert.All(guide, e => Assert.Equal(DasErste, e.SRef));
    }
}
