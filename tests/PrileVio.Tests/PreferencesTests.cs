using System.Net.Http;
using System.Text.Json;
using PrileVio.Localization;
using PrileVio.Services;
using Xunit;

namespace PrileVio.Tests;

/// <summary>
/// Save and Load share one preferences file, so these tests stay in one class and never run at
/// the same time.
/// </summary>
public class PreferencesTests
{
    static readonly LauncherConfiguration Configuration = LauncherConfiguration.Load();
    static readonly string Client = Directory.CreateTempSubdirectory("prilevio-client-").FullName;

    [Fact]
    public void Language_chosen_in_the_menu_loads_back_after_a_restart()
    {
        (PlayerPreferences.Defaults(Configuration) with { Language = Translations.Normalize("ru") }).Save();

        Assert.Equal("ru", PlayerPreferences.Load(Configuration).Language);
    }

    [Fact]
    public void Settings_saved_through_Validate_and_Save_load_back_equal()
    {
        var saved = (PlayerPreferences.Defaults(Configuration) with
        {
            ClientFolder = Client, DownloadThreads = 8, VerificationThreads = 3, ClientTotalBytes = 1234
        }).Validate();
        saved.Save();

        Assert.Equal(saved, PlayerPreferences.Load(Configuration));
    }

    [Theory]
    [InlineData("relative/client", 4, 2)]
    [InlineData("", 4, 2)]
    [InlineData(null, 0, 2)]
    [InlineData(null, 4, 17)]
    [InlineData("file", 4, 2)]
    public void Validate_refuses_a_partial_folder_a_file_or_thread_counts_outside_1_to_16(string? folder, int downloads, int verifications)
    {
        string file = Path.Combine(Client, "file.txt");
        File.WriteAllText(file, "");
        folder = folder == "file" ? file : folder ?? Client;

        Assert.Throws<InvalidDataException>(() => new PlayerPreferences(folder, downloads, verifications).Validate());
    }

    [Fact]
    public void Validate_trims_the_separator_drops_a_negative_size_and_defaults_the_language()
    {
        var validated = new PlayerPreferences(Client + Path.DirectorySeparatorChar, 4, 2, "xx") { ClientTotalBytes = -1 }.Validate();

        Assert.Equal(Client, validated.ClientFolder);
        Assert.Null(validated.ClientTotalBytes);
        Assert.Equal("pt-BR", validated.Language);
    }

    [Fact]
    public void SettingsFailed_shows_Validate_message_or_the_translated_fallback()
    {
        var invalid = Assert.Throws<InvalidDataException>(() => new PlayerPreferences("relative", 4, 2).Validate());

        Assert.Equal(invalid.Message, UserErrorMessages.SettingsFailed(invalid));
        Assert.Equal(Translations.Current["SettingsNotSaved"], UserErrorMessages.SettingsFailed(new NullReferenceException()));
    }

    [Fact]
    public void UpdateErrorKey_gives_one_translated_key_a_kind_of_failure()
    {
        Exception[] failures =
        [
            new HttpRequestException(), new TaskCanceledException(), new InvalidDataException(),
            new UnauthorizedAccessException(), new IOException(), new InvalidOperationException()
        ];
        var keys = failures.Select(UserErrorMessages.UpdateErrorKey).ToList();

        Assert.Equal(failures.Length, keys.Distinct().Count());
        Assert.Equal(keys[2], UserErrorMessages.UpdateErrorKey(new JsonException()));
        foreach (var table in Translations.Tables.Values) Assert.All(keys, key => Assert.Contains(key, table.Keys));
    }
}
