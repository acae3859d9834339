/*
 * Runs the launcher end to end as a separate process and judges it only by the files it leaves
 * behind. Each test seeds files in its own temporary game folder and, if it needs a patch,
 * publishes version.json and patch.zip through a local python3 HTTP server with Serve. It then
 * runs the launcher with Run. Serve must come before Run, since Run only points LAUNCHER_BASES at
 * the port and starts no server. Dispose stops the server and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Each test runs the built ElreFen.exe under Mono in a fresh game folder, with the stand-in client at
// client/bin/client.exe and LAUNCHER_BASES at this test's port on 127.0.0.1, where Serve puts what the
// test wrote. One class, so the runs go one at a time.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and runs never
    /// share files.
    /// </summary>
    private readonly string game = Path.Combine(Path.GetTempPath(), "elrefen-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Picked once per instance: Serve binds the server to it, and Run passes it by default.
    /// </summary>
    private readonly int port = FreePort();
    /// <summary>
    /// Null unless Serve ran, which is how Dispose knows whether there is a server to stop.
    /// </summary>
    private Process server;

    public LauncherTests()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElreFen.exe"), Make("ElreFen.exe"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.exe"), Make("client", "bin", "client.exe"));
    }

    public void Dispose()
    {
        // The server is stopped before the folder is deleted because it serves from www inside
        // that folder.
        if (server != null) { server.Kill(); server.WaitForExit(); }
        Directory.Delete(game, true);
    }

    private string In(params string[] parts) { return Path.Combine(game, Path.Combine(parts)); }

    /// <summary>
    /// Returns the same path as In, after creating the parent folders. For example, Make("client",
    /// "bin", "client.exe") creates game/client/bin.
    /// </summary>
    private string Make(params string[] parts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(In(parts)));
        return In(parts);
    }

    private static string Url(int port) { return "http://127.0.0.1:" + port + "/"; }

    /// <summary>
    /// Binding port 0 makes the OS choose an unused loopback port, which is read back and then
    /// released.
    /// </summary>
    private static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Writes patch.zip of name/content pairs and its version.json (sha256 null: the zip's real one), and serves them.
    private void Serve(string version, string sha256, params string[] entries)
    {
        string zip = Make("www", "patch.zip");
        // Entries are read as name, content pairs, so the array must hold an even count. Each
        // content is written as text.
        using (ZipArchive z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            for (int i = 0; i < entries.Length; i += 2)
                using (StreamWriter w = new StreamWriter(z.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
        // The hash runs after the archive is disposed, so it covers the finished file. The result
        // is uppercase hex without dashes: bytes 0A FF become "0AFF".
        using (SHA256 sha = SHA256.Create())
            sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        File.WriteAllText(In("www", "version.json"), "{\"version\": \"" + version + "\", \"patch\": \"patch.zip\", \"sha256\": \"" + sha256 + "\"}");
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + In("www")) { UseShellExecute = false });
        // Polls until the port accepts a connection, sleeping 100 ms between tries. After 101
        // failed tries, about 10 s, the SocketException is rethrown.
        for (int i = 0; ; i++)
            try { new TcpClient("127.0.0.1", port).Close(); return; }
            catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
    }

    // Runs the launcher to its end (killed after a minute), then waits for the client that it starts.
    private void Run(string bases = null)
    {
        string log = In("client", "bin", "client.log");
        // Removing the previous log lets the wait below tell this run's client from an earlier
        // one.
        File.Delete(log);
        ProcessStartInfo psi = new ProcessStartInfo("mono", In("ElreFen.exe")) { UseShellExecute = false };
        // The caller may pass another value, such as two URLs separated by a space.
        psi.EnvironmentVariables["LAUNCHER_BASES"] = bases ?? Url(port);
        using (Process p = Process.Start(psi))
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("the launcher did not end"); }
        // The client may still be running when the launcher exits, so the log is polled for up to
        // about 10 s. If it never appears, the test's assertions fail instead.
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
    }

    [Fact]
    public void StartsTheClientInItsFolder()
    {
        Run();
        // Trim drops the newline the client appends, leaving only its working directory.
        Assert.Equal(In("client", "bin"), File.ReadAllText(In("client", "bin", "client.log")).Trim());
    }

    [Fact]
    public void SeedsAndSetsTheSoundOptions()
    {
        // The exact four-space indentation and \n line endings matter, because the assertions
        // below match substrings of the rewritten file.
        string defaults = "{\n    \"options\": {\n        \"loginEmailAddress\": \"test@gmail.com\",\n"
            + "        \"soundMasterVolume\": 100,\n        \"usedSoundDevice\": \"speakers\"\n    }\n}";
        File.WriteAllText(Make("client", "_launcher", "clientoptions.default.json"), defaults);
        Run();
        string json = File.ReadAllText(In("client", "conf", "clientoptions.json"));
        Assert.Contains("\"soundMasterVolume\": 63,", json);
        Assert.Contains("\"usedSoundDevice\": \"auto\"", json);
        // soundEventsVolume, absent from the defaults, is expected as the first option.
        Assert.Contains("\"options\": {\n        \"soundEventsVolume\": 72,", json);
        Assert.Contains("\"loginEmailAddress\": \"\",", json);
        Assert.Equal(defaults, File.ReadAllText(In("client", "conf", "clientoptions.json.bak-launcher")));
    }

    [Fact]
    public void ReplacesItsOwnExeWithTheNewerOne()
    {
        byte[] built = File.ReadAllBytes(In("ElreFen.exe"));
        // Each copy differs from the built exe only by one trailing byte, so the equality checks
        // can tell all three apart.
        byte[] newer = built.Concat(new byte[] { 1 }).ToArray(), newest = built.Concat(new byte[] { 2 }).ToArray();
        File.WriteAllBytes(Make("client", "_launcher", "ElreFen.exe"), newer);
        Run();
        Assert.Equal(newer, File.ReadAllBytes(In("ElreFen.exe")));
        Assert.Equal(built, File.ReadAllBytes(In("ElreFen.old.exe")));
        File.Delete(In("client", "_launcher", "ElreFen.exe"));
        // The second newer exe is offered under the name Midetec.exe.
        File.WriteAllBytes(In("client", "_launcher", "Midetec.exe"), newest);
        Run(); // keeping itself as ElreFen.old.exe again works only once the stale one is deleted
        Assert.Equal(newest, File.ReadAllBytes(In("ElreFen.exe")));
        Assert.Equal(newer, File.ReadAllBytes(In("ElreFen.old.exe")));
    }

    [Fact]
    public void RefreshesTheIcons()
    {
        byte[] icon = { 1, 2, 3 };
        File.WriteAllBytes(Make("client", "_launcher", "elrefen.ico"), icon);
        // The existing midetec.ico has different content, so an unchanged file would fail the
        // check below.
        File.WriteAllBytes(In("midetec.ico"), new byte[] { 9 });
        Run();
        Assert.Equal(icon, File.ReadAllBytes(In("elrefen.ico")));
        Assert.Equal(icon, File.ReadAllBytes(In("midetec.ico")));
    }

    [Fact]
    public void AppliesANewVersion()
    {
        File.WriteAllText(In("version.txt"), "1");
        // data.txt lands under client, so ../outside.txt would resolve to game/outside.txt; the
        // test expects no such file.
        Serve("2", null, "bin/data.txt", "new", "../outside.txt", "out");
        Run();
        Assert.Equal("new", File.ReadAllText(In("client", "bin", "data.txt")));
        Assert.Equal("2", File.ReadAllText(In("version.txt")));
        Assert.False(File.Exists(In("outside.txt")));
    }

    [Fact]
    public void FallsBackToTheMirror()
    {
        Serve("2", null, "bin/data.txt", "new");
        // Nothing listens on the first base, so only the second one can serve the patch.
        Run(Url(FreePort()) + " " + Url(port));
        Assert.Equal("new", File.ReadAllText(In("client", "bin", "data.txt")));
    }

    [Fact]
    public void RejectsAPatchWithABadChecksum()
    {
        File.WriteAllText(In("version.txt"), "1");
        // "00" cannot match a SHA-256 digest, so the patch must be refused.
        Serve("2", "00", "bin/data.txt", "new");
        Run();
        Assert.False(File.Exists(In("client", "bin", "data.txt")));
        Assert.Equal("1", File.ReadAllText(In("version.txt")));
        // The client is still expected to start after the patch is refused.
        Assert.True(File.Exists(In("client", "bin", "client.log")));
    }

    [Fact]
    public void SkipsThePatchOfTheSameVersion()
    {
        File.WriteAllText(In("version.txt"), "2");
        Serve("2", null, "bin/data.txt", "new");
        Run();
        Assert.False(File.Exists(In("client", "bin", "data.txt")));
    }
}
