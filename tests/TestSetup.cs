/*
 * Points the roaming application-data folder (XDG_CONFIG_HOME on Linux) at a new temporary
 * folder before any test runs, so settings and logs never touch the user's own.
 */
using System.Runtime.CompilerServices;

namespace VideoDownloader.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("videod-config").FullName);
}
