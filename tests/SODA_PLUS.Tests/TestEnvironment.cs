using System.IO;
using System.Runtime.CompilerServices;

namespace SODA_PLUS.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a temporary folder before any part reads
/// it, so no test writes outside it.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "SODA_PLUS.Tests-" + Guid.NewGuid().ToString("N"));

    public static string SessionFile => Path.Combine(ConfigFolder, "SODA_PLUS", "user_session.dat");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(ConfigFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigFolder, recursive: true);
    }
}

/// <summary>
/// Tests that read or write the saved login share one file and run one at a time.
/// </summary>
[CollectionDefinition("UserSession", DisableParallelization = true)]
public class UserSessionCollection;
