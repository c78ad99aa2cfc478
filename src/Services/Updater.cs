/*
 * Brings a client folder up to date with a JSON manifest fetched over HTTP. Run holds a workspace
 * for the whole call. Meanwhile RunCore downloads and checks the manifest, validates every entry's
 * path through LocalPath, then hashes existing files in parallel and queues those that are missing
 * or differ. Queued files are downloaded in parallel into temp files under ".prilevio", checked
 * against size and SHA-256, and moved over their destinations. All workers share one lock for
 * counters and progress reports, and the reported percentage runs 0–25 during verification, 25–99
 * during download and 100 at the end.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrileVio.Services;

/// <summary>
/// The root and both thread counts are validated during construction, so an invalid instance is
/// never created; a single HttpClient serves the manifest and all concurrent file requests until
/// Dispose.
/// </summary>
public sealed class Updater(string root, int downloadThreads = 4, int verificationThreads = 2) : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets manifest property names bind regardless of casing;
    /// WriteIndented only affects serialization.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// The trailing separator is trimmed so that, for example, "C:\Game\" becomes "C:\Game", which
    /// is the exact form LocalPath compares each walked directory against.
    /// </summary>
    public string Root { get; } = CheckedRoot(root, downloadThreads, verificationThreads);

    private readonly int downloadThreads = downloadThreads;
    private readonly int verificationThreads = verificationThreads;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromHours(2) };

    private static string CheckedRoot(string root, int downloadThreads, int verificationThreads)
    {
        // Relative roots are rejected; GetFullPath below then collapses any "." or ".." segments
        // in the accepted path.
        if (!Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException("A pasta do cliente precisa ter um caminho completo.");
        }

        if (downloadThreads is < 1 or > 16 || verificationThreads is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(downloadThreads), "Use de 1 a 16 tarefas simultâneas.");
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>
    /// Maps a manifest path to an absolute path under Root or throws. The path must use "/" only,
    /// and each segment must be non-empty, not "." or "..", free of invalid file-name characters
    /// and not end in a space or dot. For example, "system/L2.exe" is accepted, while "a//b" and
    /// "data/x." are rejected.
    /// </summary>
    public string LocalPath(string relative)
    {
        // A null path yields no segments, and IsNullOrWhiteSpace then throws before segments[0] is
        // ever read.
        var segments = relative?.Split('/') ?? [];
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') ||
            segments.Any(p => p is "" or "." or ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                              p.EndsWith(' ') || p.EndsWith('.')) ||
            Path.IsPathRooted(relative))
        {
            throw new InvalidDataException("Caminho inválido na lista de arquivos.");
        }

        var path = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is appended before the prefix test so that a root of "C:\Game" cannot
        // accept "C:\Game2\x".
        var parent = Path.EndsInDirectorySeparator(Root) ? Root : Root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Arquivo fora da pasta do cliente.");
        }

        // ".prilevio" holds the download temp files. This check, together with the settings files
        // and the running launcher itself, keeps the manifest from overwriting them.
        if (segments[0].Equals(".prilevio", StringComparison.OrdinalIgnoreCase) ||
            relative.Equals("launcher.settings.json", StringComparison.OrdinalIgnoreCase) ||
            relative.Equals("launcher.ini", StringComparison.OrdinalIgnoreCase) ||
            path.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A lista tenta substituir arquivos reservados do launcher.");
        }

        // Walks from the target up to Root, including Root itself, and rejects any existing
        // component that is a symbolic link or junction, so a link cannot redirect the write
        // elsewhere.
        for (var node = path; node != null; node = Path.GetDirectoryName(node))
        {
            if (File.Exists(node) || Directory.Exists(node))
            {
                if ((File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Links de pasta ou arquivo não são permitidos: " + relative);
                }
            }

            if (node.Equals(Root, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }

        return path;
    }

    /// <summary>
    /// Streams the file with a 1 MiB async buffer; Convert.ToHexString returns uppercase, which is
    /// why callers compare with OrdinalIgnoreCase.
    /// </summary>
    public static async Task<string> Hash(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }

    public async Task<string> Run(Uri manifestUri, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The workspace is disposed when RunCore finishes, whether it returns or throws.
        using var workspace = DownloadWorkspace.Acquire(Root);
        return await RunCore(manifestUri, progress, ct);
    }

    private async Task<string> RunCore(Uri manifestUri, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        progress.Report(new UpdateProgress("FetchManifest", 0));
        using var response = await http.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // A JSON body of "null" deserializes to null and is rejected here.
        var manifest = await JsonSerializer.DeserializeAsync<Manifest>(source, Json, ct) ??
                       throw new InvalidDataException("Lista vazia.");
        if (manifest.Files == null || manifest.Files.Count == 0)
        {
            throw new InvalidDataException("A lista não contém arquivos.");
        }

        // The comparer is case-insensitive, so "System/L2.exe" and "system/l2.exe" count as
        // duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files)
        {
            if (f == null) throw new InvalidDataException("Entrada inválida na lista de arquivos.");
            // Called only for validation; the result is discarded, and a bad path aborts the run
            // before anything is written.
            LocalPath(f.Path);
            // A valid SHA-256 digest is exactly 64 hex digits.
            if (!paths.Add(f.Path) || f.Size < 0 || f.Sha256 == null ||
                f.Sha256.Length != 64 || !f.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Lista de arquivos inválida.");
            }
        }

        // Rejects a path that is also used as a folder: with entries "data" and "data/a.bin",
        // trimming the second yields "data", which is in the set.
        foreach (var p in paths)
        {
            var parent = p;
            while (true)
            {
                var i = parent.LastIndexOf('/');
                if (i < 0) break;
                parent = parent[..i];
                if (paths.Contains(parent)) throw new InvalidDataException("Conflito entre arquivo e pasta na lista: " + parent);
            }
        }

        if (!paths.Contains("system/L2.exe")) throw new InvalidDataException("A lista precisa incluir system/L2.exe.");
        long total;
        // LINQ's Sum over long values is checked, so an overflowing total throws
        // OverflowException.
        try { total = manifest.Files.Sum(f => f.Size); }
        catch (OverflowException rejected) { throw new InvalidDataException("Tamanho total inválido.", rejected); }
        progress.Report(new UpdateProgress("ClientSize", 0) { ClientTotalBytes = total });

        // Workers add to the bag concurrently; progressLock serializes the counter and every
        // progress report.
        var pending = new ConcurrentBag<ClientFile>();
        var progressLock = new object();
        var verified = 0;
        await Parallel.ForEachAsync(manifest.Files, new ParallelOptions
        {
            MaxDegreeOfParallelism = verificationThreads,
            CancellationToken = ct
        }, async (f, token) =>
        {
            var destination = LocalPath(f.Path);
            // Missing files and files with the wrong length are queued without hashing; only files
            // of matching size are hashed.
            if (!File.Exists(destination) || new FileInfo(destination).Length != f.Size ||
                !string.Equals(await Hash(destination, token), f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                pending.Add(f);
            }

            lock (progressLock)
            {
                verified++;
                // For example, after 50 of 200 files the report is 25 × 50 / 200 = 6.25.
                progress.Report(new UpdateProgress("VerifyProgress", 25d * verified / manifest.Files.Count,
                    [verified, manifest.Files.Count, f.Path]));
            }
        });

        if (!pending.IsEmpty)
        {
            var pendingTotal = pending.Sum(f => (double)f.Size);
            var received = 0.0;
            var lastReport = 0L;
            var finished = 0;
            // Maps each in-flight path to bytes received, expected size and a stopwatch; it is
            // read and written only under progressLock.
            var active = new Dictionary<string, (long Received, long Size, Stopwatch Watch)>();
            // The last finished file, shown when no download is active.
            FileTransfer? completedTransfer = null;
            var tempRoot = Path.Combine(Root, ".prilevio");
            if (Directory.Exists(tempRoot) && (File.GetAttributes(tempRoot) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Pasta temporária inválida.");
            }

            Directory.CreateDirectory(tempRoot);

            // Called only while holding progressLock. It describes the first active entry, with
            // speed in bytes per second and elapsed time floored at 1 ms. Percentage is 25 + 74 ×
            // received / pendingTotal, so 30 MiB of 120 gives 43.5. The Math.Max keeps zero-byte
            // queues from dividing by zero.
            void report(string key, params object[] arguments)
            {
                var transfer = completedTransfer;
                if (active.Count > 0)
                {
                    var first = active.First();
                    var value = first.Value;
                    transfer = new FileTransfer(first.Key, value.Received, value.Size,
                        value.Received / Math.Max(value.Watch.Elapsed.TotalSeconds, 0.001));
                }

                progress.Report(new UpdateProgress(key, 25 + 74 * received / Math.Max(pendingTotal, 1), arguments)
                {
                    Transfer = transfer
                });
            }

            progress.Report(new UpdateProgress("DownloadStart", 25, [pending.Count, downloadThreads]));
            // Sorting by path sets the order in which downloads start, but not the order in which
            // they finish.
            await Parallel.ForEachAsync(pending.OrderBy(f => f.Path), new ParallelOptions
            {
                MaxDegreeOfParallelism = downloadThreads,
                CancellationToken = ct
            }, async (f, token) =>
            {
                var destination = LocalPath(f.Path);
                // A GUID name gives each worker its own temp file, and CreateNew fails rather than
                // reuse an existing one.
                var temp = Path.Combine(tempRoot, Guid.NewGuid().ToString("N") + ".part");
                try
                {
                    var uri = new Uri(manifestUri, string.Join('/',
                        f.Path.Split('/').Select(Uri.EscapeDataString)));
                    using var response = await http.GetAsync(uri,
                        HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    lock (progressLock)
                    {
                        // The entry is added only after the response status succeeds.
                        active[f.Path] = (0, f.Size, Stopwatch.StartNew());
                        // Byte counts are converted to MiB for the message arguments.
                        report("DownloadProgress", finished, pending.Count, received / (1 << 20), pendingTotal / (1 << 20));
                    }

                    await using (var source = await response.Content.ReadAsStreamAsync(token))
                    {
                        await using (var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                                         FileShare.None, 1 << 20, true))
                        {
                            var buffer = new byte[1 << 20];
                            long written = 0;
                            int read;
                            while ((read = await source.ReadAsync(buffer, token)) > 0)
                            {
                                written += read;
                                // Aborts as soon as the stream exceeds the manifest size, before
                                // the excess is written.
                                if (written > f.Size) throw new InvalidDataException("Download maior que o tamanho esperado.");
                                await target.WriteAsync(buffer.AsMemory(0, read), token);
                                lock (progressLock)
                                {
                                    received += read;
                                    var current = active[f.Path];
                                    active[f.Path] = (written, f.Size, current.Watch);
                                    // Limits download reports to at most one every 100 ms across
                                    // all workers.
                                    if (Environment.TickCount64 - lastReport >= 100)
                                    {
                                        lastReport = Environment.TickCount64;
                                        report("DownloadProgress", finished, pending.Count, received / (1 << 20), pendingTotal / (1 << 20));
                                    }
                                }
                            }
                        }
                    }

                    // The streams are closed by this point, so the hash reads the complete file; a
                    // short download fails the length test.
                    if (new FileInfo(temp).Length != f.Size ||
                        !string.Equals(await Hash(temp, token), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Arquivo recebido falhou na verificação: " + f.Path);
                    }

                    // The last cancellation check before the destination is replaced.
                    token.ThrowIfCancellationRequested();
                    // Repeats the path and link checks right before the move, because the folder
                    // may have changed during the download.
                    LocalPath(f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // The verified file overwrites any existing destination; afterwards the
                    // finally block finds no temp file to delete.
                    File.Move(temp, destination, true);
                    lock (progressLock)
                    {
                        finished++;
                        active.Remove(f.Path);
                        // Speed is 0 for a finished transfer.
                        completedTransfer = new FileTransfer(f.Path, f.Size, f.Size, 0);
                        report("FileUpdated", finished, pending.Count, f.Path);
                    }
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            });
        }

        // Reached only when every file was verified or downloaded without an exception.
        progress.Report(new UpdateProgress("ClientReady", 100));
        return manifest.Version;
    }

    /// <summary>
    /// Releases the shared HttpClient; the instance should not be used afterwards.
    /// </summary>
    public void Dispose() => http.Dispose();
}
