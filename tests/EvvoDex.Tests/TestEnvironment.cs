using System.Runtime.CompilerServices;

// The simulated register, the settings file and the stand-in servers are shared: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoDex.Tests;

/// <summary>Points %AppData% (HOME / XDG_CONFIG_HOME on Linux) at a temporary folder for the whole run.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "evvodex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, ".config"));
    }

    public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoDex");

    public static string TempFile(string ext) => Path.Combine(Root, Guid.NewGuid().ToString("N") + ext);
}
