/*
 * Runs Updater against a local HTTP server that each test instance starts on a free loopback port.
 * It serves files from the "site" folder in the test output and installs into a fresh temporary
 * folder. Dispose stops the server and deletes that folder. The tests cover a full install and
 * resume, fetch failures, rejection of a bad download, and size formatting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using CalraTor;
using Xunit;

public class UpdaterTests : IDisposable
{
    readonly HttpListener _http = new HttpListener();
    /// <summary>
    /// The Guid gives each test instance its own install folder.
    /// </summary>
    readonly string _site, _dir = Path.Combine(Path.GetTempPath(), "symemex-" + Guid.NewGuid().ToString("N"));

    // Serves stubs/site (copied beside the tests) on 127.0.0.1, as python3 -m http.server does.
    public UpdaterTests()
    {
        _site = "http://127.0.0.1:" + FreePort() + "/";
        _http.Prefixes.Add(_site); _http.Start();
        string root = Path.Combine(AppContext.BaseDirectory, "site");
        new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = _http.GetContext();
                    // The URL path maps straight onto the site folder. A missing file gets a 404,
                    // which Fetch reports as a WebException.
                    string f = Path.Combine(root, c.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(f)) { byte[] b = File.ReadAllBytes(f); c.Response.OutputStream.Write(b, 0, b.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _http.Close();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the port is free to
        // be used.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    static string Hash(string file)
    {
        // Lowercase hex, since test 267 compares it exactly with the manifest's sha256.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
    }

    UManifest Fetch()
    {
        string err; UManifest m = Updater.Fetch(_site + "launcher/manifest.json", out err);
        Assert.Null(err);
        return m;
    }

    [Fact]
    public void InstallsAndContinuesWhereItStopped()
    {
        UManifest m = Fetch();
        Assert.Equal(2, m.Files.Count);
        Assert.Equal(m.Files.Sum(f => f.Size), m.Size);
        string err;
        Assert.True(Updater.Apply(_dir, Updater.Plan(_dir, m, false, null), null, null, out err), err);
        foreach (UFile f in m.Files) Assert.Equal(f.Sha256, Hash(Path.Combine(_dir, f.Path)));
        Assert.Equal(new[] { "1.0.0", "1" }, File.ReadAllLines(Path.Combine(_dir, "symemex.version")));
        // A second Plan finds every file whole and plans nothing.
        Assert.Empty(Updater.Plan(_dir, m, false, null).Files);

        File.Delete(Path.Combine(_dir, m.Files[0].Path));
        // One file is missing and the other is one byte too long, so neither is whole. Both are
        // planned again in manifest order, and Bytes equals m.Size.
        File.AppendAllText(Path.Combine(_dir, m.Files[1].Path), "x");
        UPlan again = Updater.Plan(_dir, m, false, null);
        Assert.Equal(m.Files.Select(f => f.Path), again.Files.Select(f => f.Path));
        Assert.Equal(m.Size, again.Bytes);
    }

    [Fact]
    public void FetchFailsWithAMessage()
    {
        string err;
        // Nothing listens on a fresh free port, so the connection fails and the WebException
        // message is used.
        Assert.Null(Updater.Fetch("http://127.0.0.1:" + FreePort() + "/launcher/manifest.json", out err));
        Assert.StartsWith("Sunucuya ulaşılamadı", err);
        // A reply that is not a manifest
        Assert.Null(Updater.Fetch(_site + "launcher/files/Symemex.exe", out err));
        Assert.NotNull(err);
    }

    [Fact]
    public void BadDownloadIsNotTakenForTheFile()
    {
        UManifest m = Fetch();
        // The second file's hash can't match. The first file is still installed, and the second
        // file's .part is deleted without ever taking the real name.
        m.Files[1].Sha256 = new string('0', 64);
        string err;
        Assert.False(Updater.Apply(_dir, Updater.Plan(_dir, m, false, null), null, null, out err));
        Assert.Contains("data/oyun.pak", err);
        Assert.False(File.Exists(Path.Combine(_dir, "data", "oyun.pak")));
        Assert.True(File.Exists(Path.Combine(_dir, "Symemex.exe")));
    }

    [Theory]
    [InlineData(512, "512 B")]
    [InlineData(1536, "1,5 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    [InlineData(1610612736, "1,5 GB")]
    public void FmtSizeWritesEachUnit(long bytes, string text)
    {
        Assert.Equal(text, Updater.FmtSize(bytes));
    }
}
