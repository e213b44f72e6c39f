using System.Runtime.CompilerServices;
using Xunit;

// The app's services keep their state under LocalApplicationData/Melraren, one folder per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melraren.Tests;

internal static class TestSetup
{
    /// <summary>LocalApplicationData for this test run ($XDG_DATA_HOME on Linux).</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "melraren-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Services put their state in this folder under DataHome.
    /// </summary>
    public static string AppData => Path.Combine(DataHome, "Melraren");

    /// <summary>
    /// A module initializer runs before any test, so the variable is set before a service first
    /// resolves LocalApplicationData.
    /// </summary>
    [ModuleInitializer]
    internal static void PointLocalAppDataAtTemp()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>Starts a test from an empty app-data folder.</summary>
    public static void ResetAppData()
    {
        // The folder is removed, not emptied, so a test that needs it must create it.
        if (Directory.Exists(AppData)) Directory.Delete(AppData, recursive: true);
    }

    /// <summary>A new empty folder under the test run's temp root.</summary>
    public static string NewFolder()
    {
        // Work folders sit beside AppData, so ResetAppData leaves them in place.
        var dir = Path.Combine(DataHome, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
