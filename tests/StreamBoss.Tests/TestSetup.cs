using System.Runtime.CompilerServices;

// RadioEngineService, AppState y los demás servicios son únicos por proceso: las pruebas van de a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamBoss.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Los servicios guardan en ApplicationData: las pruebas lo apuntan a una carpeta temporal
    /// propia antes de que se cree ningún servicio.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The folder is named after the process id, so separate test runs do not share saved
        // settings.
        var home = Path.Combine(Path.GetTempPath(), "sbtest-home-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        // On Linux and macOS, .NET takes ApplicationData from XDG_CONFIG_HOME. The module
        // initializer runs before any other code in this assembly.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }
}
