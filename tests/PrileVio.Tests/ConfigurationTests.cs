using PrileVio.Services;
using Xunit;

namespace PrileVio.Tests;

public class ConfigurationTests
{
    [Fact]
    public void Shipped_launcher_ini_points_at_the_stub_site_with_valid_links()
    {
        var configuration = LauncherConfiguration.Load();

        Assert.Equal("http://localhost:8080/manifest.json", configuration.ManifestUrl);
        Assert.Equal("", configuration.LauncherManifestUrl);
        Assert.All(new[] { configuration.Discord, configuration.Site, configuration.YouTube, configuration.TikTok },
            link => Assert.True(LauncherConfiguration.TrySocialUri(link, out _), link));
    }

    [Theory]
    [InlineData("[Launcher]\nManifestUrl=http://localhost/a.json\nmanifesturl=http://localhost/b.json")]
    [InlineData("[Launcher]\nManifestUrl")]
    [InlineData("[Performance]\nDownloadThreads=0")]
    [InlineData("[Performance]\nVerificationThreads=17")]
    [InlineData("[Launcher]\nAutoUpdate=yes")]
    [InlineData("[Launcher]\nManifestUrl=http://localhost/manifest.json?channel=beta")]
    [InlineData("[Links]\nSite=http://user:secret@localhost/")]
    public void Parse_refuses_invalid_configuration(string text)
    {
        Assert.Throws<InvalidDataException>(() => LauncherConfiguration.Parse(text));
    }

    [Fact]
    public void Parse_keeps_equals_signs_in_values_and_ignores_keys_before_any_section()
    {
        var configuration = LauncherConfiguration.Parse(
            "ManifestUrl=http://localhost/ignored.json\n[Links]\nSite=http://localhost/?page=news");

        Assert.Equal("", configuration.ManifestUrl);
        Assert.Equal("http://localhost/?page=news", configuration.Site);
    }
}
