using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using PrileVio.Services;
using Xunit;

namespace PrileVio.Tests;

public class SelfUpdateTests
{
    /// <summary>A managed assembly whose file version is above the test assembly's version.</summary>
    static readonly string ReleasePath = typeof(Assert).Assembly.Location;
    static readonly string ReleaseVersion = FileVersionInfo.GetVersionInfo(ReleasePath).FileVersion!;
    /// <summary>The new launcher of the helper tests: it acknowledges into the folder it is given.</summary>
    const string NewLauncher = "#!/bin/sh\necho ready > \"$2/ready\"\n";

    [Fact]
    public async Task Prepare_downloads_a_newer_release_and_Dispose_removes_it_before_Install()
    {
        byte[] release = File.ReadAllBytes(ReleasePath);
        using ReleaseServer server = new();
        server.Files["launcher-manifest.json"] = Manifest(ReleaseVersion, release.Length, Convert.ToHexString(SHA256.HashData(release)));
        server.Files["PrileVio.exe"] = release;
        string folder;

        using (LauncherSelfUpdater updater = new())
        {
            var before = Operations();
            Assert.True(await updater.Prepare(server.Configuration, new Progress<UpdateProgress>(), CancellationToken.None));
            folder = Assert.Single(Operations().Except(before));
            Assert.True(LauncherSelfUpdater.IsOperationFolder(folder));
            Assert.Equal(release, File.ReadAllBytes(Path.Combine(folder, "new.exe")));
            Assert.Equal(Environment.ProcessPath, JsonSerializer.Deserialize<LauncherUpdateRequest>(File.ReadAllText(Path.Combine(folder, "request.json")))!.Target);
            Assert.True(File.Exists(Path.Combine(folder, "UpdateHelper.ps1")));
        }

        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Prepare_skips_a_missing_manifest_and_a_release_that_is_not_newer()
    {
        using ReleaseServer server = new();
        using LauncherSelfUpdater updater = new();
        Assert.False(await updater.Prepare(server.Configuration, new Progress<UpdateProgress>(), CancellationToken.None));

        server.Files["launcher-manifest.json"] = Manifest(LauncherSelfUpdater.CurrentVersion.ToString(), 1, new string('0', 64));
        Assert.False(await updater.Prepare(server.Configuration, new Progress<UpdateProgress>(), CancellationToken.None));
    }

    [Fact]
    public async Task Prepare_refuses_a_release_whose_hash_does_not_match()
    {
        byte[] release = File.ReadAllBytes(ReleasePath);
        using ReleaseServer server = new();
        server.Files["launcher-manifest.json"] = Manifest(ReleaseVersion, release.Length, new string('0', 64));
        server.Files["PrileVio.exe"] = release;
        using LauncherSelfUpdater updater = new();

        await Assert.ThrowsAsync<InvalidDataException>(() => updater.Prepare(server.Configuration, new Progress<UpdateProgress>(), CancellationToken.None));
    }

    [Fact]
    public void Acknowledge_writes_ready_only_into_an_operation_folder()
    {
        string operation = Directory.CreateDirectory(Path.Combine(LauncherSelfUpdater.OperationsRoot, "launcher-update-" + Guid.NewGuid().ToString("N"))).FullName;
        string other = Directory.CreateTempSubdirectory("launcher-update-").FullName;

        LauncherSelfUpdater.Acknowledge(operation);
        LauncherSelfUpdater.Acknowledge(other);

        Assert.True(File.Exists(Path.Combine(operation, "ready")));
        Assert.False(File.Exists(Path.Combine(other, "ready")));
        Directory.Delete(operation, true);
    }

    [Fact]
    public void Helper_installs_new_exe_and_removes_the_folder_once_the_new_launcher_is_ready()
    {
        var (target, folder) = LayOut(sha256: null);

        RunHelper(folder);

        Assert.Equal(NewLauncher, File.ReadAllText(target));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Helper_keeps_the_old_launcher_and_restarts_it_as_failed_on_a_wrong_hash()
    {
        var (target, folder) = LayOut(sha256: new string('0', 64));
        string old = File.ReadAllText(target);

        RunHelper(folder);

        Assert.Equal(old, File.ReadAllText(target));
        Assert.True(File.Exists(Path.Combine(folder, "failed")));
        string started = Path.Combine(Path.GetDirectoryName(target)!, "started");
        for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal("--launcher-update-failed", File.ReadAllText(started).Trim());
    }

    static byte[] Manifest(string version, long size, string sha256) =>
        JsonSerializer.SerializeToUtf8Bytes(new LauncherRelease(version, "PrileVio.exe", size, sha256));

    static string[] Operations() =>
        Directory.Exists(LauncherSelfUpdater.OperationsRoot) ? Directory.GetDirectories(LauncherSelfUpdater.OperationsRoot) : [];

    /// <summary>
    /// Lays out a launcher and an operation folder as Prepare does. The old launcher is a script
    /// that records the arguments it was started with.
    /// </summary>
    static (string Target, string Folder) LayOut(string? sha256)
    {
        string root = Directory.CreateTempSubdirectory("prilevio-helper-").FullName;
        string target = Path.Combine(root, "PrileVio.exe"), folder = Directory.CreateDirectory(Path.Combine(root, "operation")).FullName;
        File.WriteAllText(target, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started\"\n");
        File.WriteAllText(Path.Combine(folder, "new.exe"), NewLauncher);
        foreach (string file in new[] { target, Path.Combine(folder, "new.exe") })
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        byte[] bytes = File.ReadAllBytes(Path.Combine(folder, "new.exe"));
        File.WriteAllText(Path.Combine(folder, "request.json"), JsonSerializer.Serialize(
            new LauncherUpdateRequest(target, "2.0.0.0", bytes.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(bytes))), Updater.Json));
        using Stream helper = typeof(LauncherSelfUpdater).Assembly.GetManifestResourceStream("PrileVio.UpdateHelper.ps1")!;
        using FileStream output = File.Create(Path.Combine(folder, "UpdateHelper.ps1"));
        helper.CopyTo(output);
        return (target, folder);
    }

    /// <summary>
    /// Runs the helper with PowerShell 7 from the repository's tool manifest, as Install runs it
    /// with Windows PowerShell, for a parent launcher that exits after a second.
    /// </summary>
    static void RunHelper(string folder)
    {
        string repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, ".config", "dotnet-tools.json"))) repository = Path.GetDirectoryName(repository)!;
        using Process parent = Process.Start("sleep", "1");
        ProcessStartInfo start = new("dotnet") { WorkingDirectory = repository };
        foreach (string argument in new[] { "tool", "run", "pwsh", "-NoProfile", "-File", Path.Combine(folder, "UpdateHelper.ps1"), "-ParentPid", parent.Id.ToString(), "-OperationDirectory", folder })
            start.ArgumentList.Add(argument);
        using Process helper = Process.Start(start)!;
        Assert.True(helper.WaitForExit(120_000));
    }

    /// <summary>Serves Files on 127.0.0.1 and answers 404 for anything else.</summary>
    sealed class ReleaseServer : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public LauncherConfiguration Configuration { get; }

        public ReleaseServer()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Configuration = new LauncherConfiguration(url + "manifest.json", true, 4, 2);
            listener.Prefixes.Add(url);
            listener.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out byte[]? body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
