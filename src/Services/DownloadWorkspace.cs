/*
 * Gives one process at a time exclusive use of a game folder's download area and removes stray
 * partial downloads from it. The lock is a machine-local named semaphore whose name comes from a
 * hash of the game folder's full path. The constructor takes it without waiting, or throws
 * IOException if it is already held. It then cleans the ".prilevio" subfolder. Dispose cleans the
 * subfolder again before releasing the lock. CleanIfIdle takes the lock and releases it at once,
 * so it cleans only when no other holder exists.
 */
using System.IO;
using System.Security.Cryptography;

using System.Text;



namespace PrileVio.Services;



/// <summary>Garante uso exclusivo da pasta de downloads do jogo e remove arquivos parciais deixados para trás.</summary>

public sealed class DownloadWorkspace : IDisposable

{

    private readonly Semaphore gate;

    private readonly string folder;



    private DownloadWorkspace(string root)

    {

        string gameRoot = Path.GetFullPath(root);

        // Upper-casing before hashing maps paths that differ only in letter case to the same lock,
        // and the hex hash keeps path characters out of the kernel object name.
        string lockName = Convert.ToHexString(

            SHA256.HashData(Encoding.UTF8.GetBytes(gameRoot.ToUpperInvariant())));

        gate = new Semaphore(1, 1, "Local\\PrileVioDownloads-" + lockName);



        // A zero timeout never blocks. The handle is disposed before throwing so a failed acquire
        // does not leave it open.
        if (!gate.WaitOne(0))

            { gate.Dispose(); throw new IOException("Atualização já em andamento."); }



        folder = Path.Combine(gameRoot, ".prilevio");

        Clean();

    }



    public static DownloadWorkspace Acquire(string root) => new(root);



    public static void CleanIfIdle(string root)

    {

        try { using DownloadWorkspace _ = Acquire(root); }

        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

    }



    private void Clean()

    {

        try

        {

            string parent = Path.GetDirectoryName(folder)!;

            // Cleaning stops if the subfolder or the game folder is a reparse point, so deletions
            // are not followed through a link into another location.
            if (!Directory.Exists(folder) ||

                File.GetAttributes(parent).HasFlag(FileAttributes.ReparsePoint) ||

                File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))

                return;



            foreach (string partFile in Directory.EnumerateFiles(

                folder, "*.part", SearchOption.TopDirectoryOnly))

            {

                // Only names in GUID "N" form (32 hex digits, no dashes) are deleted, and other
                // ".part" files stay.
                if (!Guid.TryParseExact(

                    Path.GetFileNameWithoutExtension(partFile), "N", out _)) continue;

                if (File.GetAttributes(partFile).HasFlag(FileAttributes.ReparsePoint)) continue;

                  try { File.Delete(partFile); }

                  catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

            }

            // The subfolder is removed only once empty, and non-recursively.
            if (!Directory.EnumerateFileSystemEntries(folder).Any())

                Directory.Delete(folder, false);

        }

        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

    }



    public void Dispose()

    {

        // The finally block releases the semaphore even if Clean throws something other than the
        // IO errors it catches.
        try { Clean(); } finally { gate.Release(); gate.Dispose(); }

    }

}
