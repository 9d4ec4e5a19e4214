/*
 * Starts stubs/receiver.py, the receiver stand-in, on a fresh copy of stubs/box for one test class
 * and stops it afterwards. xunit runs test classes in parallel, so every stand-in takes its own
 * 127.0.0.x address; the subclasses start one without FTP and one on the test namespace's veth.
 */
using System.Diagnostics;

namespace EnigmaSuite.Tests;

public class ReceiverStandIn : IDisposable
{
    /// <summary>A loopback address where nothing listens.</summary>
    public const string Silent = "127.0.0.254";

    private static int _lastHost = 9;
    private readonly Process _process;

    public string Ip { get; }
    public string DataDir { get; }

    public ReceiverStandIn() : this(NextLoopback(), ftp: true) { }

    protected ReceiverStandIn(string ip, bool ftp)
    {
        Ip = ip;
        string stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "receiver.py")))
            stubs = Path.GetDirectoryName(stubs) ?? throw new DirectoryNotFoundException("stubs/receiver.py");
        stubs = Path.Combine(stubs, "stubs");

        DataDir = Directory.CreateTempSubdirectory("enigmasuite-box").FullName;
        foreach (string file in Directory.GetFiles(Path.Combine(stubs, "box"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(DataDir, Path.GetRelativePath(Path.Combine(stubs, "box"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        // Debian's python3, which has python3-pyftpdlib; a python3 earlier on PATH may not.
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(stubs, "receiver.py"), "--host", ip, "--data", DataDir })
            start.ArgumentList.Add(arg);
        if (!ftp) start.ArgumentList.Add("--no-ftp");
        _process = Process.Start(start)!;
        if (_process.StandardOutput.ReadLine() != "ready")
            throw new InvalidOperationException($"The receiver stand-in did not start on {ip}.");
    }

    protected static string NextLoopback() => "127.0.0." + Interlocked.Increment(ref _lastHost);

    /// <summary>What the program sent that the stand-in logs: keys, messages, power, logins, init.</summary>
    public string[] Log()
    {
        string path = Path.Combine(DataDir, "log.txt");
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public string ReadFile(string boxPath) => File.ReadAllText(Path.Combine(DataDir, boxPath.TrimStart('/')));

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(DataDir, recursive: true);
    }
}

public class ReceiverWithoutFtp : ReceiverStandIn
{
    public ReceiverWithoutFtp() : base(NextLoopback(), ftp: false) { }
}

/// <summary>A stand-in on the address that tests/run.sh gives the veth end inside the namespace.</summary>
public class ReceiverOnTestNetwork : ReceiverStandIn
{
    public ReceiverOnTestNetwork() : base("10.77.0.2", ftp: true) { }
}
