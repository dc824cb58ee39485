/*
 * Sets up the Avalonia application. CreateServices builds one service container in the per-user
 * application data folder, holding a file logger and a subscription service, cache and
 * coordinator. App.Services must hold such a container before OnFrameworkInitializationCompleted
 * runs. That method starts subscription initialization once without waiting for it, creates the
 * main window or view for the current lifetime, and keeps an SVG stroke style matched to the
 * active theme.
 */
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using DocumentFormat.OpenXml.Presentation;
using HtmlAgilityPack;
using Weave.Models;
using Weave.Services;
using Weave.Subscription;
using Weave.ViewModels;
using Weave.Views;

namespace Weave;

public partial class App : Application
{
    public App()
    {
    }

    public override void Initialize()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    public void SetTheme(AppTheme theme)
    {
        // Unknown AppTheme values fall back to ThemeVariant.Default, which leaves the choice of
        // theme to the platform.
        RequestedThemeVariant = theme switch
        {
            AppTheme.Dark => ThemeVariant.Dark,
            AppTheme.Light => ThemeVariant.Light,
            _ => ThemeVariant.Default
        };
    }

    /// <summary>
    /// The first bootstrap sets this to 1 through Interlocked, so subscription initialization is
    /// started at most once per process.
    /// </summary>
    static int _storeKitInitialized;

    public static IServiceProvider? Services { get; set; }

    public static IServiceProvider CreateServices()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Weave");
        Directory.CreateDirectory(folder);
        var store = new AppStoreSubscriptionService();
        var cache = new SubscriptionCache(Path.Combine(folder, "subscription.json"));
        var services = new ServiceContainer();
        services.AddService(typeof(ILogger), new FileLogger(Path.Combine(folder, "weave.log")));
        services.AddService(typeof(ISubscriptionService), store);
        services.AddService(typeof(ISubscriptionCache), cache);
        // The coordinator receives the same store and cache instances that are registered above,
        // not new ones.
        services.AddService(typeof(ISubscriptionCoordinator), new SubscriptionCoordinator(store, cache));
        return services;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (Interlocked.Exchange(ref _storeKitInitialized, 1) == 0)
        {
            Logger.Send("Subscription bootstrap: starting");

            var service = Services!.GetService(typeof(ISubscriptionService)) as ISubscriptionService;
            if (service is not null)
            {
                // Initialization is started without awaiting it, so startup is not held up. The
                // continuation runs only when the task faults, and it only logs, so a fault is
                // recorded instead of going unobserved.
                _ = service.InitializeAsync().ContinueWith(t =>
                {
                    Logger.Send($"Subscription service init faulted: {t.Exception}");
                },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }

            var coordinator = Services!.GetService(typeof(ISubscriptionCoordinator)) as ISubscriptionCoordinator;
            if (coordinator is not null)
            {
                _ = coordinator.InitializeAsync().ContinueWith(t =>
                {
                    Logger.Send($"Subscription coordinator init faulted: {t.Exception}");
                },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }

            Logger.Send("Subscription bootstrap: scheduled");
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            var mvm = new MainViewModel();

            singleView.MainView = new MainView();
            singleView.MainView.DataContext = mvm;

            DialogManager.RegisterMapping(mvm, singleView.MainView);
        }

        UpdateSvgCssResource();
        // This runs again on every theme variant change, so the icon stroke color follows the
        // light and dark themes.
        Avalonia.Application.Current!.ActualThemeVariantChanged += (_, __) => UpdateSvgCssResource();

        base.OnFrameworkInitializationCompleted();
    }

    private void AppAbout_OnClick(object? sender, EventArgs e)
    {
        DialogHelper.ShowMessageAsync("Not Implemented");
    }

    
	static string ToCssColor(object? v)
	{
		if (v is ISolidColorBrush b) v = b.Color;
		// Opaque colors become #RRGGBB, and translucent ones become rgba with alpha scaled to
		// 0..1; for example, A=128 gives alpha 0.502. Anything that is neither a color nor a solid
		// brush yields #000000.
		if (v is Color c) return (c.A != 255) ? $"rgba({c.R},{c.G},{c.B},{(c.A / 255.0):0.###})" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
		return "#000000";
	}

	static void UpdateSvgCssResource()
	{
		var app = Avalonia.Application.Current!;
		if (!app.TryGetResource("SystemBaseHighColor", app.ActualThemeVariant, out var brush)) return;
			string css = ".icon,.lucide { stroke: " + ToCssColor(brush) + "; }";
		// The style is found by its ToString() being "Svg". If the resource or the style is
		// missing, the method changes nothing.
		var oldStyle = app.Styles.OfType<Style>().FirstOrDefault(x => x.ToString() == "Svg");
		if (oldStyle is null) return;
		// The style is removed, its Css setter is changed, and the style is added back so that it
		// applies again with the new value. Add appends, so afterwards the style sits last in
		// app.Styles.
		app.Styles.Remove(oldStyle);
		var cssSetter = (Setter?)oldStyle.Setters.FirstOrDefault(x => (x as Setter)?.Property?.Name == "Css");
		if (cssSetter is not null) cssSetter.Value = css;
		app.Styles.Add(oldStyle);
	}
}
