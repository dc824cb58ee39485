using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Models;
using Weave.Subscription;
using Weave.Services;

namespace Weave.ViewModels
{
    /// <summary>
    /// The base for all Weave view models.
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
        /// <summary>The subscription service.</summary>
        private readonly ISubscriptionService? _subscriptionService;
        /// <summary>
        /// Both subscription fields stay null unless Avalonia.Application.Current is an App.
        /// </summary>
        private readonly ISubscriptionCoordinator? _subscriptionCoordinator;

        /// <summary>
        /// Get a specified formula.
        /// </summary>
        public Formula? GetFormula(string name)
        {
            // Check formulae
            CheckFormulae();

            // Return the formula
            if (_formulae == null || !_formulae.TryGetValue(name, out Formula? result))
                return null;
            return result;
        }

        /// <summary>
        /// Get the formuale list.
        /// </summary>
        public Formula[] Formulae
        {
            get
            {
                CheckFormulae();
                // Gives an empty array rather than null when nothing has loaded.
                return _formulae?.Values.ToArray() ?? [];
            }
        }

        /// <summary>
        /// Reset the formulae.
        /// </summary>
        public void ResetFormulae() => _formulae = null;

        /// <summary>
        /// Load the formulae if they're not already loaded.
        /// </summary>
        public void CheckFormulae()
        {
            // Check formulae
            if (_formulae != null && _formulae.Any())
                // Formulae have already been loaded
                return;

            // Create the formula dictionary
            Dictionary<string, Formula> formulae = [];

            // Load from the bookmark
            Task.Run(async () =>
            {
                // Open the data folder
                IStorageFolder? dataFolder = await DialogHelper.GetBookmarkFolderAsync(this,
                    Settings.Formulae?.Bookmark);
                // With no bookmarked folder the cache stays empty, and an empty cache counts as
                // unloaded, so the next call tries again.
                if (dataFolder == null)
                    return;

                // Iterate over the JSON files
                await foreach (IStorageFile file in dataFolder.GetItemsAsync().OfType<IStorageFile>()
                    .Where(x => x.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                {
                    // Load the formula
                    Formula formula = new() { ViewModel = this, File = file };
                    await formula.LoadAsync();
                    // The key is the file name without its extension, so "Sample.json" becomes
                    // "Sample". Keys are case-sensitive, and a later file with the same key
                    // replaces the earlier one.
                    formulae[Path.GetFileNameWithoutExtension(file.Name)] = formula;
                }
            }).Wait();

            // Set the formulae
            _formulae = formulae;
        }

        /// <summary>The current Weave session.</summary>
        public Session? Session
        {
            get
            {
                // Check the current session
                if (_session == null && DialogManager.GetTopLevelForContext(this) != null)
                {
                    _session = new();
                    // The session is stored before it loads, so a read made during LoadAsync gets
                    // this instance instead of creating another. If there is no top level, the
                    // getter returns null and tries again on the next read.
                    Task.Run(async () => await _session.LoadAsync(this)).Wait();
                }
                return _session;
            }
        }

        /// <summary>The Weave settings.</summary>
        public Settings Settings
        {
            get
            {
                // Check the current Weave settings
                if (_settings == null)
                {
                    _settings = new();
                    // The settings are stored before LoadAsync runs, so a read made during loading
                    // returns this instance instead of recursing.
                    Task.Run(async () => await _settings.LoadAsync(this)).Wait();
                }
                return _settings;
            }
        }

        /// <summary>The Weave theme.</summary>
        public static Theme Theme { get; private set; } = null!;

        /// <summary>
        /// The static cache of formulae.
        /// </summary>
        private static Dictionary<string, Formula>? _formulae = null;

        /// <summary>
        /// The current Weave session.
        /// </summary>
        private static Session? _session = null;

        /// <summary>
        /// The Weave settings.
        /// </summary>
        private static Settings? _settings = null;

        public ObservableCollection<SubscriptionProduct> Products { get; } = new();

        /// <summary>
        /// The theme, formulae, session and settings are static and shared by every view model. The
        /// first view model constructed creates the theme.
        /// </summary>
        public ViewModelBase()
        {
            // Create the Weave theme model
            if (Theme == null)
                Theme = new() { ViewModel = this };

            // Wire subscriptions to the service
            if (Avalonia.Application.Current is App)
            {
                _subscriptionService = App.Services.GetService(typeof(ISubscriptionService)) as ISubscriptionService;
                _subscriptionCoordinator = App.Services.GetService(typeof(ISubscriptionCoordinator)) as ISubscriptionCoordinator;

                // Update on change
                if (_subscriptionCoordinator != null)
                {
                    // Both properties are computed from the coordinator, so a change event must
                    // raise notifications for each of them.
                    _subscriptionCoordinator.Changed += (_, s) =>
                    {
                        OnPropertyChanged(nameof(IsSubscribed));
                        OnPropertyChanged(nameof(StatusText));
                    };
                }
            }
        }

        public bool IsSubscribed => _subscriptionCoordinator!.IsEntitledTo(Entitlement.Subscribed);
        /// <summary>
        /// Being subscribed takes priority over any recorded error.
        /// </summary>
        public string StatusText =>
            IsSubscribed ? "You are subscribed" :
            string.IsNullOrEmpty(_subscriptionCoordinator!.Current.LastError) ? "Free tier" :
                "Error: " + _subscriptionCoordinator.Current.LastError;


        public async Task LoadAsync()
        {
            if (_subscriptionService == null)
                return;
            var products = await _subscriptionService.GetProductsAsync(ProductIds.All);

            // The list is cleared only after the fetch completes, so a failed fetch leaves the
            // previous products in place.
            Products.Clear();
            foreach (var p in products)
                Products.Add(p);
        }

        public Task BuyMonthlyAsync() => _subscriptionCoordinator!.PurchaseAsync("com.evtenia.weave.monthly");
        public Task BuyYearlyAsync()  => _subscriptionCoordinator!.PurchaseAsync("com.evtenia.weave.yearly");
        public Task RestoreAsync()    => _subscriptionCoordinator!.RestoreAsync();
    }
}
