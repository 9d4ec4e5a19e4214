/*
 * The Box Manager's network scan, DiscoverNetworkBoxesAsync, inside the private network namespace
 * of tests/run.sh: it must find the stand-in on 10.77.0.2 and nothing else. It fails, never skips,
 * where the machine has any other network, so that a scan can never leave the namespace.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using Xunit;

namespace EnigmaSuite.Tests;

public class NetworkDiscoveryTests : IClassFixture<ReceiverOnTestNetwork>
{
    private readonly ReceiverOnTestNetwork _box;

    public NetworkDiscoveryTests(ReceiverOnTestNetwork box) => _box = box;

    [Fact]
    public async Task Discovery_FindsTheBoxOnTheLocalNetworkWithItsDetails()
    {
        var outside = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .Where(a => !a.ToString().StartsWith("10.77.0."))
            .ToList();
        Assert.True(outside.Count == 0, "Run inside tests/run.sh's network namespace; found " + string.Join(", ", outside));

        var found = await EnigmaBoxService.Shared.DiscoverNetworkBoxesAsync();

        var box = Assert.Single(found);
        Assert.Equal(_box.Ip, box.Ip);
        Assert.Equal("solo4k", box.Name);
        Assert.Equal("OpenATV 7.4", box.Distro);
        Assert.True(box.IsOnline);
        Assert.Equal(new[] { TunerFamily.Satellite, TunerFamily.Cable, TunerFamily.Cable }, box.Tuners.Select(t => t.Family));
    }
}
