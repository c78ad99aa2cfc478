using System.Runtime.CompilerServices;

namespace PrileVio.Tests;

/// <summary>
/// Points LocalApplicationData at a temporary folder before any test runs, so that no test writes
/// the real profile's preferences or update log.
/// </summary>
static class TestProfile
{
    [ModuleInitializer]
    internal static void Use() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("prilevio-profile-").FullName);
}
