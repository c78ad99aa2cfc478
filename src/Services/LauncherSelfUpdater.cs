/*
 * Checks a release manifest for a newer launcher build, downloads and verifies it into a fresh
 * temporary folder, and hands the replacement to a PowerShell helper that ships inside the
 * assembly. Prepare must return true before Install can run. Install starts the helper with this
 * process id and the folder, then waits for the helper's ready marker. Dispose removes the
 * folder's known files unless that handoff happened. Install, Acknowledge and Dispose check a
 * folder with IsOperationFolder before they act on it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace PrileVio.Services;

public sealed class LauncherSelfUpdater:IDisposable
{
    /// <summary>
    /// The 30-minute timeout is for large payloads; the manifest fetch has its own 15-second limit.
    /// </summary>
    private readonly HttpClient http=new(){Timeout=TimeSpan.FromMinutes(30)};
    /// <summary>
    /// handedOff is set once the helper signals ready, and it stops Dispose from deleting files the
    /// helper still needs.
    /// </summary>
    private string? operation;bool handedOff;
    public static Version CurrentVersion=>typeof(LauncherSelfUpdater).Assembly.GetName().Version!;
    public static string OperationsRoot=>Path.Combine(Path.GetTempPath(),"ProjectPrileVio");
    public static string DiagnosticPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ProjectPrileVio","launcher-update.log");
    /// <summary>
    /// WriteAllText replaces the log with one status line, while RecordFailure appends to it.
    /// Errors are swallowed so logging cannot break an update.
    /// </summary>
    private static void Record(string message){try{Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticPath)!);File.WriteAllText(DiagnosticPath,$"{DateTime.UtcNow:O} {message}\n");}catch{}}
    public static void RecordFailure(Exception error){try{File.AppendAllText(DiagnosticPath,$"{DateTime.UtcNow:O} Failed; type={error.GetType().Name}\n");}catch{}}
    public static bool IsOperationFolder(string path)
    {
        // Both paths are normalised and trimmed so that trailing separators do not affect the
        // comparison.
        string full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(OperationsRoot));
        // Only a direct child of OperationsRoot passes, named "launcher-update-" plus a
        // 32-hex-digit "N" GUID; the [16..] slice skips that 16-character prefix. An existing
        // reparse-point directory is rejected, while a missing folder passes.
        return string.Equals(Path.GetDirectoryName(full),root,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(full).StartsWith("launcher-update-",StringComparison.Ordinal)&&Guid.TryParseExact(Path.GetFileName(full)[16..],"N",out _)&&(!Directory.Exists(full)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)==0);
    }
    public async Task<bool> Prepare(LauncherConfiguration config,IProgress<UpdateProgress> progress,CancellationToken ct)
    {
        // Returns false, without any request, if auto-update is off or the main manifest URL is
        // invalid.
        if(!config.AutoUpdateLauncher||!LauncherConfiguration.TryManifestUri(config.ManifestUrl,out Uri update))return false;
        // The default resolves against the update URI, so .../a/manifest.json becomes
        // .../a/launcher-manifest.json.
        Uri manifest=string.IsNullOrWhiteSpace(config.LauncherManifestUrl)?new Uri(update,"launcher-manifest.json"):new Uri(config.LauncherManifestUrl);
        progress.Report(new UpdateProgress("CheckLauncher",0,[]));Record($"Checking; installed={CurrentVersion}");
        using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
        LauncherRelease release;
        using(HttpResponseMessage response=await http.GetAsync(manifest,HttpCompletionOption.ResponseHeadersRead,timeout.Token))
        {
            // A 404 means no release and returns false; any other error status throws.
            if(response.StatusCode==System.Net.HttpStatusCode.NotFound){Record("Release manifest missing (404)");return false;}
            response.EnsureSuccessStatusCode();
            await using Stream stream=await response.Content.ReadAsStreamAsync(timeout.Token);
            release=await JsonSerializer.DeserializeAsync<LauncherRelease>(stream,Updater.Json,timeout.Token)??throw new InvalidDataException("Launcher release empty.");
        }
        // Requires a parseable version, a size from 1 byte to 1 GiB, a 64-hex-character SHA-256,
        // and a plain file name ending in .exe.
        if(!Version.TryParse(release.Version,out Version? published)||release.Size<=0||release.Size>1024L*1024*1024||release.Sha256?.Length!=64||!release.Sha256.All(Uri.IsHexDigit)||string.IsNullOrWhiteSpace(release.FileName)||release.FileName.IndexOfAny(Path.GetInvalidFileNameChars())>=0||!release.FileName.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid launcher release.");
        // Only a strictly newer version continues; an equal version returns false.
        if(published<=CurrentVersion){Record($"No newer release; installed={CurrentVersion}; published={published}");return false;}
        Record($"Downloading; installed={CurrentVersion}; published={published}");Directory.CreateDirectory(OperationsRoot);
        if((File.GetAttributes(OperationsRoot)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Invalid temporary directory.");
        operation=Path.Combine(OperationsRoot,"launcher-update-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(operation);
        string candidate=Path.Combine(operation,"new.exe");
        // The escaped file name resolves beside the manifest. This download uses only the caller's
        // token, so the 15-second limit does not apply.
        using(HttpResponseMessage payload=await http.GetAsync(new Uri(manifest,Uri.EscapeDataString(release.FileName)),HttpCompletionOption.ResponseHeadersRead,ct))
        {
            payload.EnsureSuccessStatusCode();
            // CreateNew throws if new.exe already exists.
            await using(Stream source=await payload.Content.ReadAsStreamAsync(ct))await using(FileStream destination=new(candidate,FileMode.CreateNew,FileAccess.Write,FileShare.None,1024*1024,true))
            {
                byte[] buffer=new byte[1024*1024];long total=0;Stopwatch sw=Stopwatch.StartNew();long lastProgress=0;
                progress.Report(new UpdateProgress("DownloadLauncher",0,new object[]{0d,release.Size/1048576d}){Transfer=new FileTransfer(release.FileName,0,release.Size,0)});
                int read;
                while((read=await source.ReadAsync(buffer,ct))>0)
                {
                    // The loop aborts once the bytes received pass the declared size, which bounds
                    // disk use.
                    total+=read;if(total>release.Size)throw new InvalidDataException("Launcher download size mismatch.");
                    await destination.WriteAsync(buffer.AsMemory(0,read),ct);
                    // Reports come at most every 100 ms, plus one at completion. With 50 of 100
                    // MiB received, the report shows 50%. Speed is bytes per second, with elapsed
                    // time clamped to 1 ms.
                    if(Environment.TickCount64-lastProgress>=100||total==release.Size){lastProgress=Environment.TickCount64;progress.Report(new UpdateProgress("DownloadLauncher",100d*total/release.Size,new object[]{total/1048576d,release.Size/1048576d}){Transfer=new FileTransfer(release.FileName,total,release.Size,total/Math.Max(sw.Elapsed.TotalSeconds,.001))});}
                }
            }
        }
        // Checking the exact length catches short downloads. The hash is compared
        // case-insensitively, and the file's FileVersion must equal the published version.
        if(new FileInfo(candidate).Length!=release.Size||!string.Equals(await Updater.Hash(candidate,ct),release.Sha256,StringComparison.OrdinalIgnoreCase)||!Version.TryParse(FileVersionInfo.GetVersionInfo(candidate).FileVersion,out Version? actual)||actual!=published)throw new InvalidDataException("Launcher integrity check failed.");
        // request.json gives the helper the executable to replace and the expected version, size
        // and hash.
        File.WriteAllText(Path.Combine(operation,"request.json"),JsonSerializer.Serialize(new LauncherUpdateRequest(Environment.ProcessPath!,release.Version,release.Size,release.Sha256),Updater.Json));
        using Stream helper=typeof(LauncherSelfUpdater).Assembly.GetManifestResourceStream("PrileVio.UpdateHelper.ps1")!;await using FileStream output=File.Create(Path.Combine(operation,"UpdateHelper.ps1"));await helper.CopyToAsync(output,ct);ct.ThrowIfCancellationRequested();
        return true;
    }
    public async Task Install()
    {
        // Requires a folder prepared by a successful Prepare.
        if(operation==null||!IsOperationFolder(operation))throw new InvalidOperationException("No prepared update.");
        ProcessStartInfo start=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
        // ArgumentList quotes each argument separately, so folder paths with spaces are passed
        // intact.
        foreach(string argument in new[]{"-NoProfile","-ExecutionPolicy","Bypass","-File",Path.Combine(operation,"UpdateHelper.ps1"),"-ParentPid",Environment.ProcessId.ToString(),"-OperationDirectory",operation})start.ArgumentList.Add(argument);
        using Process helper=Process.Start(start)??throw new IOException("Unable to start update helper.");
        try
        {
            DateTime deadline=DateTime.UtcNow.AddSeconds(30);
            // Polls every 100 ms for up to 30 seconds for the marker file the helper writes.
            while(!File.Exists(Path.Combine(operation,"helper-ready")))
            {
                if(helper.HasExited||DateTime.UtcNow>=deadline)throw new IOException("Update helper did not become ready.");
                await Task.Delay(100);
            }
            // The helper can exit right after writing the marker, so it is checked again.
            if(helper.HasExited)throw new IOException("Update helper exited before handoff.");
            handedOff=true;
        }
        catch
        {
            // A helper left running would act on a folder that Dispose is about to clean.
            if(!helper.HasExited){helper.Kill();await helper.WaitForExitAsync();}
            throw;
        }
    }
    /// <summary>
    /// Writes a "ready" marker holding the current version; paths that fail the check are silently
    /// ignored.
    /// </summary>
    public static void Acknowledge(string path){if(IsOperationFolder(path))File.WriteAllText(Path.Combine(path,"ready"),CurrentVersion.ToString());}
    public void Dispose()
    {
        http.Dispose();
        // After the handoff, the folder belongs to the helper.
        if(handedOff||operation==null||!IsOperationFolder(operation))return;
        // Deletes only the known names, and removes the folder only if it is then empty. IO and
        // access errors are ignored.
        try{string[] files=["new.exe","request.json","UpdateHelper.ps1","helper-ready","ready","failed"];foreach(string file in files)File.Delete(Path.Combine(operation,file));if(!Directory.EnumerateFileSystemEntries(operation).Any())Directory.Delete(operation,false);}catch(Exception error)when(error is IOException or UnauthorizedAccessException){}
    }
}
