using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Weave.Tests.HeadlessApp))]

namespace Weave.Tests;

/// <summary>
/// The headless application the view tests run in: the Fluent theme and the AvaloniaEdit style, as the program has;
/// the user's folders point into a temp folder.
/// </summary>
public class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://Weave/")) { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
    }

    [ModuleInitializer]
    internal static void UseTempUserFolders()
    {
        var config = Directory.CreateTempSubdirectory("weave-tests-config-").FullName;
        File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), $"XDG_DOCUMENTS_DIR=\"{config}/Documents\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(config, recursive: true);
    }
}
