/*
 * SettingsParser as the settings sync and package reader use it: Parse's line rules, Categorize's
 * first-match rule order and DeduceTuners' slot grouping.
 */
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using Xunit;

namespace EnigmaSuite.Tests;

public class SettingsParserTests
{
    [Fact]
    public void Parse_SplitsAtFirstEquals_SkipsCommentsAndFoldsKeyCase()
    {
        // Only two keys survive: "config.a=b=c" splits at the first '=' giving "b=c", while the
        // indented comment, the blank line, the line without '=' and "=novalue" with its empty key
        // are dropped. Config.X and "config.x = 2 " fold into one key; the later, trimmed value
        // "2" wins.
        var settings = SettingsParser.Shared.Parse(
            "config.a=b=c\n  # config.hidden=1\n\nno equals here\n=novalue\nConfig.X=1\nconfig.x = 2 \n");

        Assert.Equal(2, settings.Count);
        Assert.Equal("b=c", settings["CONFIG.A"]);
        Assert.Equal("2", settings["config.X"]);
    }

    /// <summary>
    /// The OSD line shows that rules match case-sensitively, though Parse folds key case.
    /// plugins.epgimport lands in Epg, not Plugins, because an earlier rule matches first.
    /// </summary>
    [Theory]
    [InlineData("config.osd.language", SettingsCategory.Language)]
    [InlineData("config.OSD.language", SettingsCategory.Misc)]
    [InlineData("config.subtitles.pango_autoturnon", SettingsCategory.Language)]
    [InlineData("config.plugins.epgimport.enabled", SettingsCategory.Epg)]
    [InlineData("config.usage.epg_default_view", SettingsCategory.Epg)]
    [InlineData("config.usage.on_movie_stop", SettingsCategory.Recording)]
    [InlineData("config.usage.rec_button", SettingsCategory.Recording)]
    [InlineData("config.misc.vfdskin", SettingsCategory.SkinAndDisplay)]
    [InlineData("config.Nims.0.dvbs.configMode", SettingsCategory.Tuners)]
    [InlineData("config.timezone.val", SettingsCategory.Timezone)]
    [InlineData("config.plugins.autotimer.refresh", SettingsCategory.Plugins)]
    [InlineData("config.usage.infobar_timeout", SettingsCategory.Usage)]
    [InlineData("config.av.videomode", SettingsCategory.Misc)]
    public void Categorize_FirstMatchingRuleWins(string key, SettingsCategory expected)
    {
        Assert.Equal(expected, SettingsParser.Shared.Categorize(key));
    }

    [Fact]
    public void DeduceTuners_OneTunerPerSlotInSlotOrder()
    {
        // Slot 0's two keys give one tuner. Slot 1 (configMode=nothing) gives none, and the
        // non-numeric slot x is skipped. Slot 2 comes first in the text but still sorts before
        // slot 3.
        var settings = SettingsParser.Shared.Parse(
            "config.Nims.2.terrestrial.x=1\n" +
            "config.Nims.0.dvbs.configMode=simple\n" +
            "config.Nims.0.diseqcA=192\n" +
            "config.Nims.1.configMode=nothing\n" +
            "config.Nims.x.cable.scan=1\n" +
            "config.Nims.3.cable.scan_type=bands\n");

        var tuners = SettingsParser.Shared.DeduceTuners(settings);

        Assert.Equal(new[] { 0, 2, 3 }, tuners.Select(t => t.Index));
        Assert.Equal(new[] { TunerFamily.Satellite, TunerFamily.Terrestrial, TunerFamily.Cable }, tuners.Select(t => t.Family));
        // tuners[1] is slot 2, and the expected "C" shows the letter follows the slot number (A
        // for 0), not the list position.
        Assert.Equal("Viritin C", tuners[1].Name);
        Assert.Equal("DVB-C (Kaapeli)", tuners[2].Type);
    }
}
