using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Weave.Tests.HeadlessApp))]
// One application for the whole run: building a new one for each test races in the headless platform (a render loop owned by the previous test's thread).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Weave.Tests;

/// <summary>
/// The view tests run in the program's own App (its styles, view locator, services and theme switching), headless;
/// the user's folders point into a temp folder.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Services must exist before App is configured, because the app reads App.Services.
        App.Services = App.CreateServices();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [ModuleInitializer]
    internal static void UseTempUserFolders()
    {
        // A module initializer runs before any test. XDG_CONFIG_HOME therefore points at the temp
        // folder before the app resolves the user's folders.
        var config = Directory.CreateTempSubdirectory("weave-tests-config-").FullName;
        // user-dirs.dirs places the Documents folder inside the same temp folder.
        File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), $"XDG_DOCUMENTS_DIR=\"{config}/Documents\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(config, recursive: true);
    }
}
