/*
 * Headless Avalonia tests for the shell. They cover how DialogManager finds a window from a
 * view-model context, and how DialogHelper shows a dialog inside a single-view app. They also
 * check that Settings survive a save and reload, that the subscription coordinator reports no
 * entitlement through AppStoreSubscriptionService, and that the diff view does not repeat its
 * editor setup. The single-view test swaps the application lifetime through reflection, so it must
 * put the old value back before other tests run.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Weave.Controls;
using Weave.Models;
using Weave.Services;
using Weave.Subscription;
using Weave.ViewModels;

namespace Weave.Tests.Shell;

public class ShellTests
{
    /// <summary>
    /// The empty Binding binds RegisterProperty to the view's own DataContext, so the window is
    /// registered under whatever object the view shows.
    /// </summary>
    private static Window ShowRegistered(object context)
    {
        var view = new UserControl { DataContext = context };
        view.Bind(DialogManager.RegisterProperty, new Binding());
        var window = new Window { Content = view };
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void DialogManager_FindsTheWindowOfTheViewModelAViewIsBoundTo()
    {
        object first = new(), second = new();
        var window = ShowRegistered(first);

        // Only the registered context resolves; an unrelated object gets null.
        Assert.Same(window, DialogManager.GetTopLevelForContext(first));
        Assert.Null(DialogManager.GetTopLevelForContext(second));

        ((Control)window.Content!).DataContext = second;
        // Changing the DataContext re-evaluates the binding, so the registration moves to the new
        // object and the old one no longer resolves.
        Assert.Same(window, DialogManager.GetTopLevelForContext(second));
        Assert.Null(DialogManager.GetTopLevelForContext(first));
    }

    /// <summary>A single-view lifetime (Avalonia lets no class implement it) whose MainView is View.</summary>
    public class SingleView : DispatchProxy
    {
        /// <summary>
        /// The control handed back as MainView.
        /// </summary>
        public Control? View;

        /// <summary>
        /// Every interface call on the proxy lands here; only the MainView getter answers, and
        /// every other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name == "get_MainView" ? View : null;
    }

    [AvaloniaFact]
    public async Task A_dialog_over_the_single_view_of_a_single_view_app_answers_the_button_pressed()
    {
        var view = new Border();
        var window = new Window { Content = view };
        window.Show();
        // The proxy is written straight into Application's private field, so the finally block
        // must reset it, or later tests would run under a single-view lifetime.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // DispatchProxy.Create builds an object that implements the interface and routes each call
        // to SingleView.Invoke.
        var singleView = DispatchProxy.Create<ISingleViewApplicationLifetime, SingleView>();
        ((SingleView)singleView).View = view;
        lifetime.SetValue(Application.Current, singleView);
        try
        {
            var editor = new WordCountEditorViewModel(new WordCountLink().Init(WordCountLink.Regex.Match("[0/500]")));
            // The dialog is placed in the MainView's overlay layer, not in a new window, so its
            // task stays pending until a button is used.
            var showing = DialogHelper.ShowWindowAsync(new object(), editor, "Edit Word Count", true);
            Assert.False(showing.IsCompleted);
            // The Cancel button is found among the overlay's visuals and pressed through its
            // command.
            OverlayLayer.GetOverlayLayer(view)!.GetVisualDescendants().OfType<Button>().Single(b => "Cancel".Equals(b.Content)).Command!.Execute(null);
            // Cancel completes the dialog task with false.
            Assert.False(await ProgramTests.Run(showing));
        }
        finally
        {
            lifetime.SetValue(Application.Current, null);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Settings_GiveEveryFolderAUsableDefault_AndSurviveASaveAndLoad()
    {
        var context = new object();
        // LoadAsync takes the context, so the context is first registered with a live window; that
        // window's StorageProvider is also used to resolve bookmarks.
        var window = ShowRegistered(context);

        var settings = new Settings();
        await settings.LoadAsync(context);
        var scripts = await window.StorageProvider.OpenFolderBookmarkAsync(settings.Scripts!.Bookmark);
        // The trailing slash is trimmed from the resolved local path before comparing it with the
        // stored path.
        Assert.Equal(settings.Scripts.Path, scripts!.TryGetLocalPath()!.TrimEnd('/'));
        Assert.True(Directory.Exists(settings.Chats!.Path));

        // Themes is pointed at the Documents folder so that a non-default value can be checked
        // after reloading.
        settings.Themes = new BookmarkFolder(settings.Documents!.Bookmark, settings.Documents.Path);
        await settings.SaveAsync(context);
        var loaded = new Settings();
        // A fresh Settings instance reads only what SaveAsync wrote.
        await loaded.LoadAsync(context);
        Assert.Equal(settings.Documents.Path, loaded.Themes!.Path);
        Assert.Equal(settings.Translations!.Bookmark, loaded.Translations!.Bookmark);
    }

    [Fact]
    public async Task TheAppStoreStandIn_LeavesTheUserOnTheFreeTier_WhateverTheCacheSays()
    {
        using var temp = new TempFolder();
        var cache = new SubscriptionCache(temp.File("subscription.json"));
        // The cache is seeded with an active yearly entitlement before the coordinator starts.
        cache.Save(new SubscriptionSnapshot([new ActiveEntitlement(ProductIds.Yearly, null)]));
        var coordinator = new SubscriptionCoordinator(new AppStoreSubscriptionService(), cache);

        await coordinator.InitializeAsync();
        // Initializing ignores the cached entitlement, sets no error and overwrites the cache with
        // an empty entitlement list.
        Assert.False(coordinator.IsEntitledTo(Entitlement.Subscribed));
        Assert.Null(coordinator.Current.LastError);
        Assert.Empty(cache.Load().Entitlements);

        // A purchase fails, leaves the user unsubscribed and records an error.
        Assert.False(await coordinator.PurchaseAsync(ProductIds.Monthly));
        Assert.False(coordinator.IsEntitledTo(Entitlement.Subscribed));
        Assert.NotNull(coordinator.Current.LastError);
    }

    [AvaloniaFact]
    public void The_diff_view_sets_up_its_editors_once_however_often_it_is_shown()
    {
        // Both sides contain the same link, so the editors set up link handlers.
        var view = new Weave.Views.DiffViewerView { DataContext = new DiffViewerViewModel("same\nold [a](#a)", "same\nnew [a](#a)", "left", "right") };
        var window = new Window { Content = view };
        window.Show();
        var editor = view.FindControl<BindableTextEditor>("LeftEditor")!;
        var handlers = editor.LinkHandlers.Count;
        window.Content = null;
        // Detaching and reattaching the view must not repeat the editor setup; the handler count
        // stays as it was after the first show.
        window.Content = view;
        Assert.Equal(handlers, editor.LinkHandlers.Count);
        window.Close();
    }
}
