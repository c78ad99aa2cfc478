using PrileVio.Localization;
using Xunit;

namespace PrileVio.Tests;

public class TranslationsTests
{
    /// <summary>How many arguments each key's caller passes; any other key gets none.</summary>
    static readonly Dictionary<string, int> ArgumentCounts = new()
    {
        ["DownloadLauncher"] = 2, ["VerifyProgress"] = 3, ["DownloadStart"] = 2, ["DownloadProgress"] = 4,
        ["FileUpdated"] = 3, ["Version"] = 1, ["LauncherVersion"] = 1, ["ClientTotalSize"] = 1,
        ["DownloadSpeed"] = 1, ["Folder"] = 1, ["LinkOpen"] = 1, ["LinkMissing"] = 1, ["FileDownloadSize"] = 2
    };

    [Fact]
    public void Every_language_has_every_key_and_fills_each_argument_of_its_caller()
    {
        Translations translations = new();
        foreach (var (language, table) in Translations.Tables)
        {
            Assert.Equal(Translations.Tables["pt-BR"].Keys.Order(), table.Keys.Order());
            translations.SetLanguage(language);
            foreach (var (key, text) in table)
            {
                int count = ArgumentCounts.GetValueOrDefault(key);
                Assert.False(string.IsNullOrWhiteSpace(text), language + " " + key);
                for (int i = 0; i < count; i++) Assert.Contains("{" + i, text);
                translations.Format(key, Enumerable.Repeat<object>(1.5, count).ToArray());
            }
        }
    }

    [Fact]
    public void Format_uses_the_current_language_culture()
    {
        Translations translations = new();
        translations.SetLanguage("en");
        Assert.Equal("1.5 MiB/s", translations.Format("DownloadSpeed", 1.5));
        translations.SetLanguage("pt");
        Assert.Equal("1,5 MiB/s", translations.Format("DownloadSpeed", 1.5));
    }

    [Theory]
    [InlineData("en", "en")]
    [InlineData("pt", "pt-BR")]
    [InlineData("EN-us", "en")]
    [InlineData("ru", "ru")]
    [InlineData("xx", "pt-BR")]
    [InlineData("", "pt-BR")]
    public void Normalize_maps_codes_to_the_four_languages(string code, string expected)
    {
        Assert.Equal(expected, Translations.Normalize(code));
    }
}
