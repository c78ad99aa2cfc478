/*
 * Keeps the launcher's player settings in a JSON file under the user's local application data, in
 * a subfolder named from a hash of the executable's folder, so launcher copies in different
 * folders keep separate settings. Load returns defaults when no file exists and validates what it
 * reads, and Save validates before writing. Records for the client manifest and update progress
 * follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrileVio.Localization;

namespace PrileVio.Services;

public sealed record PlayerPreferences(
    string ClientFolder,
    int DownloadThreads,
    int VerificationThreads,
    string Language = "pt-BR")
{
    public long? ClientTotalBytes { get; init; }

    public static string ExecutableFolder => Path.GetDirectoryName(Environment.ProcessPath)!;

    static string StoragePath
    {
        get
        {
            // Uppercasing first makes the key case-insensitive, so "C:\Games" and "c:\games" share
            // one file; only the first 16 hex characters of the SHA-256 digest are kept.
            string executableHash = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(ExecutableFolder.ToUpperInvariant()))).Substring(0, 16);

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ProjectPrileVio", executableHash, "preferences.json");
        }
    }

    public static PlayerPreferences Defaults(LauncherConfiguration config) =>
        new(ExecutableFolder, config.DownloadThreads, config.VerificationThreads);

    public PlayerPreferences Validate()
    {
        if (string.IsNullOrWhiteSpace(ClientFolder) || !Path.IsPathFullyQualified(ClientFolder))
            throw new InvalidDataException("Escolha o caminho completo da pasta do cliente.");
        // Each count must lie between 1 and 16 inclusive.
        if (DownloadThreads is < 1 or > 16 || VerificationThreads is < 1 or > 16)
            throw new InvalidDataException("Escolha de 1 a 16 tarefas simultâneas.");

        // Gives an absolute path without a trailing separator, so "C:\Games\.\Client\" becomes
        // "C:\Games\Client"; a root such as "C:\" keeps its separator.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ClientFolder));
        if (File.Exists(folder))
            throw new InvalidDataException("O destino deve ser uma pasta.");

        return this with
        {
            ClientFolder = folder,
            Language = Translations.Normalize(Language),
            ClientTotalBytes = ClientTotalBytes is >= 0 ? ClientTotalBytes : null,
        };
    }

    public static PlayerPreferences Load(LauncherConfiguration config)
    {
        if (!File.Exists(StoragePath))
            return Defaults(config);

        // A file containing JSON null throws here rather than falling back to defaults.
        var preferences = JsonSerializer.Deserialize<PlayerPreferences>(File.ReadAllText(StoragePath), Updater.Json)
            ?? throw new InvalidDataException("Preferências vazias.");
        return preferences.Validate();
    }

    public void Save()
    {
        // The normalized copy is written, and invalid settings throw before any folder is created.
        var preferences = Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);
        File.WriteAllText(StoragePath, JsonSerializer.Serialize(preferences, Updater.Json));
    }
}

public record ClientFile(string Path, long Size, string Sha256);

public record Manifest(string Version, List<ClientFile> Files);

public record FileTransfer(string Path, long ReceivedBytes, long TotalBytes, double BytesPerSecond);

public record UpdateProgress(string Key, double Percent, params object[] Arguments)
{
    public long? ClientTotalBytes { get; init; }

    public FileTransfer? Transfer { get; init; }
}
