/*
 * The boot logo view's conversion of a picture into an .mvi still through FFmpegService, with
 * Debian's ffmpeg placed beside the program as ffmpeg.exe, where FindFFmpeg's second step looks,
 * and a custom path outside the searched folders, which a later search must keep.
 */
using System.Diagnostics;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using Xunit;

namespace EnigmaSuite.Tests;

/// <summary>
/// Checks that FFmpegService finds an ffmpeg and turns a picture into an MPEG-2 sequence of the
/// requested size in each scaling mode. It also checks that a custom path survives a later search
/// and that a missing picture gives null.
/// </summary>
public class FFmpegServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
    /// removes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("enigmasuite-logo").FullName;

    public FFmpegServiceTests()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        // The link is created only when absent, because the custom path test deletes it.
        if (!File.Exists(beside)) File.CreateSymbolicLink(beside, "/usr/bin/ffmpeg");
        FFmpegService.Shared.FindFFmpeg();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData(ScalingMode.Pad)]
    [InlineData(ScalingMode.Crop)]
    [InlineData(ScalingMode.Stretch)]
    public async Task ConvertImageToMvi_GivesAnMpeg2StillOfTheRequestedSize(ScalingMode mode)
    {
        Assert.True(FFmpegService.Shared.IsAvailable);
        string picture = Path.Combine(_dir, "logo picture.png");
        using (var make = Process.Start("/usr/bin/ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=s=640x360", "-frames:v", "1", picture]))
            await make.WaitForExitAsync();

        var (width, height) = ResolutionOption.HD720.Dimensions();
        byte[]? mvi = await FFmpegService.Shared.ConvertImageToMviAsync(picture, width, height, mode);

        Assert.NotNull(mvi);
        Assert.Equal(new byte[] { 0, 0, 1, 0xB3 }, mvi.Take(4));
        // The sequence header stores width and height as 12 bits each across bytes 4 to 6. 1280 is
        // 0x500, so byte 4 is 0x50 and the top half of byte 5 is 0. 720 is 0x2D0, so the low half
        // of byte 5 is 2 and byte 6 is 0xD0.
        Assert.Equal(1280, (mvi[4] << 4) | (mvi[5] >> 4));
        Assert.Equal(720, ((mvi[5] & 0x0F) << 8) | mvi[6]);
    }

    [Fact]
    public void CustomPath_OutsideTheSearchedFoldersOutlastsTheSearchBeforeEachDecode()
    {
        string custom = Path.Combine(_dir, "ffmpeg.exe");
        File.CreateSymbolicLink(custom, "/usr/bin/ffmpeg");
        // With the link beside the program gone, the search cannot return that location, so the
        // assertion shows the custom path was kept.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"));

        FFmpegService.Shared.SetCustomPath(custom);
        FFmpegService.Shared.FindFFmpeg();

        Assert.Equal(custom, FFmpegService.Shared.FFmpegPath);
    }

    [Fact]
    public async Task ConvertImageToMvi_GivesNullForAMissingPicture()
    {
        Assert.Null(await FFmpegService.Shared.ConvertImageToMviAsync(Path.Combine(_dir, "none.png"), 1920, 1080, ScalingMode.Pad));
    }
}
