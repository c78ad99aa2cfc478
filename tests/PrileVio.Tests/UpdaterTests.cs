/*
 * xUnit tests for Updater.LocalPath: a forward-slash relative path maps under the client folder,
 * while parent escapes, backslashes, absolute paths, the .prilevio folder and launcher.ini throw
 * InvalidDataException. Each test disposes its own Updater over one shared temporary folder.
 */
using PrileVio.Services;
using Xunit;

namespace PrileVio.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Created once per test run, so every test shares this same real folder.
    /// </summary>
    static readonly string Root = Directory.CreateTempSubdirectory("prilevio-client-").FullName;

    [Fact]
    public void Play_maps_the_game_executable_under_the_client_folder()
    {
        using Updater updater = new(Root);

        // Path.Combine yields the platform separator, so the input's forward slashes must be
        // converted.
        Assert.Equal(Path.Combine(Root, "system", "L2.exe"), updater.LocalPath("system/L2.exe"));
    }

    [Theory]
    [InlineData("../outside.exe")]
    [InlineData("system\\L2.exe")]
    [InlineData("/etc/passwd")]
    [InlineData(".prilevio/0123456789abcdef0123456789abcdef.part")]
    [InlineData("launcher.ini")]
    public void LocalPath_refuses_paths_outside_the_client_or_reserved_by_the_launcher(string relative)
    {
        using Updater updater = new(Root);

        Assert.Throws<InvalidDataException>(() => updater.LocalPath(relative));
    }
}
