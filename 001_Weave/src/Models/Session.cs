/*
 * Session holds per-user interface state: recent and open files, panel visibility and sizes, chat
 * settings, theme and display options. It saves that state as JSON in session.json, inside a
 * "Weave" folder under the user's application-data directory. LoadAsync reads the file if it
 * exists, and Deserialize lays each stored key over the current value, so missing or null keys
 * keep the field defaults. SaveAsync writes what Serialize builds. The outline, preview and chat
 * panels each pair a visible flag with a live size and a stored size: hiding keeps the size and
 * sets the live size to zero, showing restores it.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Weave.Models;
using Weave.ViewModels;

namespace Weave.Models
{
    public partial class Session : ObservableObject
    {
        /// <summary>
        /// Serialize writes only the first 20 entries, and Deserialize replaces the whole
        /// collection with a new instance built from the JSON.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RecentFile> _recents = new();

        /// <summary>
        /// The folder is created here if it is missing, so the write in SaveAsync does not fail on
        /// a missing directory on first save.
        /// </summary>
        private string GetSessionFile(object context)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Weave");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return Path.Combine(path, "session.json");
        }

        public async Task LoadAsync(ViewModelBase context)
        {
            var file = this.GetSessionFile(context);
            // With no file, every property keeps its field default, for example OutlineLevel 3 and
            // PreviewVisible true.
            if (File.Exists(file))
            {
                string contents = await File.ReadAllTextAsync(file);
                // A malformed file makes JObject.Parse throw, and the exception reaches the caller
                // of LoadAsync with no properties changed.
                this.Deserialize(contents);
            }
        }

        public async Task SaveAsync(object context)
        {
            var file = this.GetSessionFile(context);
            // File.WriteAllTextAsync replaces the whole previous contents of the file.
            string contents = this.Serialize();
            await File.WriteAllTextAsync(file, contents);
        }

        private string Serialize()
        {
            // These key names are the contract with Deserialize, and "Theme" maps to ThemeName.
            // Widths are saved as bare numbers from the stored fields, not the live ones, so a
            // hidden panel's size survives a restart. Take(20) is enumerated when SerializeObject
            // runs.
            var dict = new Dictionary<string, object>
            {
                ["Recents"] = Recents.Take(20),
                ["OpenFiles"] = OpenFiles,

                // Panel Settings
                ["OutlineVisible"] = OutlineVisible,
                ["OutlineWidth"] = _storedOutlineWidth.Value,

                ["PreviewVisible"] = PreviewVisible,
                ["PreviewWidth"] = _storedPreviewWidth.Value,

                ["ChatVisible"] = ChatVisible,
                ["ChatHeight"] = _storedChatHeight.Value,
                ["ChatOutlineWidth"] = ChatOutlineWidth.Value,

                ["ChatEngineName"] = ChatEngineName,
                ["ChatModel"] = ChatModel,

                ["ActiveRuleSetName"] = ActiveRuleSetName,

                ["OutlineLevel"] = OutlineLevel,

                ["CountVisible"] = CountVisible,
                ["TargetVisible"] = TargetVisible,
                ["PercentageVisible"] = PercentageVisible,

                ["IncludeLinkedContent"] = IncludeLinkedContent,
                ["IncludeText"] = IncludeText,

                ["ImplicitLineBreaks"] = ImplicitLineBreaks,

                ["NotesVisible"] = NotesVisible,
                ["AlertsVisible"] = AlertsVisible,

                // Slides
                ["SlidesVisible"] = SlidesVisible,

                ["SpellingActive"] = SpellingActive,

                ["Theme"] = ThemeName,
                ["AppTheme"] = AppTheme,

                ["Translation"] = Translation,

                ["PresentationTemplate"] = PresentationTemplate
            };

            return JsonConvert.SerializeObject(dict);
        }

        private void Deserialize(string contents)
        {
            var json = JObject.Parse(contents);
            // Get converts the stored token to T, or returns the supplied current value when the
            // key is absent or JSON null. A token of the wrong type makes ToObject throw.
            T Get<T>(string key, T value) =>
                json.TryGetValue(key, out var token) && token.Type != JTokenType.Null ? token.ToObject<T>()! : value;

            // Assigning new collections raises property-change notifications for Recents and
            // OpenFiles rather than item changes.
            Recents = Get("Recents", Recents);
            OpenFiles = Get("OpenFiles", OpenFiles);

            // Setting the flag can fire OnOutlineVisibleChanged, which swaps the sizes. The next
            // two lines then set the stored and live widths explicitly, so the result does not
            // depend on that callback. For example, with saved false and 250: stored becomes 250
            // and the live width becomes 0.
            OutlineVisible = Get("OutlineVisible", OutlineVisible);
            // The GridLength(double) constructor gives pixel units, matching how the sizes were
            // saved.
            _storedOutlineWidth = new GridLength(Get("OutlineWidth", _storedOutlineWidth.Value));
            OutlineWidth = OutlineVisible ? _storedOutlineWidth : new GridLength(0);

            PreviewVisible = Get("PreviewVisible", PreviewVisible);
            _storedPreviewWidth = new GridLength(Get("PreviewWidth", _storedPreviewWidth.Value));
            PreviewWidth = PreviewVisible ? _storedPreviewWidth : new GridLength(0);

            ChatVisible = Get("ChatVisible", ChatVisible);
            _storedChatHeight = new GridLength(Get("ChatHeight", _storedChatHeight.Value));
            ChatHeight = ChatVisible ? _storedChatHeight : new GridLength(0);
            // ChatOutlineWidth has no visibility flag or stored twin, so its saved value is
            // applied directly.
            ChatOutlineWidth = new GridLength(Get("ChatOutlineWidth", ChatOutlineWidth.Value));

            ChatEngineName = Get("ChatEngineName", ChatEngineName);
            ChatModel = Get("ChatModel", ChatModel);
            ActiveRuleSetName = Get("ActiveRuleSetName", ActiveRuleSetName);
            OutlineLevel = Get("OutlineLevel", OutlineLevel);
            CountVisible = Get("CountVisible", CountVisible);
            TargetVisible = Get("TargetVisible", TargetVisible);
            PercentageVisible = Get("PercentageVisible", PercentageVisible);
            IncludeLinkedContent = Get("IncludeLinkedContent", IncludeLinkedContent);
            IncludeText = Get("IncludeText", IncludeText);
            ImplicitLineBreaks = Get("ImplicitLineBreaks", ImplicitLineBreaks);
            NotesVisible = Get("NotesVisible", NotesVisible);
            AlertsVisible = Get("AlertsVisible", AlertsVisible);
            SlidesVisible = Get("SlidesVisible", SlidesVisible);
            SpellingActive = Get("SpellingActive", SpellingActive);
            ThemeName = Get("Theme", ThemeName);
            AppTheme = Get("AppTheme", AppTheme);
            Translation = Get("Translation", Translation);
            PresentationTemplate = Get("PresentationTemplate", PresentationTemplate);
        }

        [ObservableProperty]
        private bool _chatVisible;

        [ObservableProperty]
        private bool _percentageVisible;

        [ObservableProperty]
        private bool _targetVisible;

        [ObservableProperty]
        private AppTheme _appTheme;

        [ObservableProperty]
        private ObservableCollection<string> _openFiles = new();

        [ObservableProperty]
        private bool _previewVisible = true;

        /// <summary>
        /// Holds the last nonzero preview width. It is restored when the panel is shown and it is
        /// what Serialize saves.
        /// </summary>
        private GridLength _storedPreviewWidth = new GridLength(400, GridUnitType.Pixel);

        [ObservableProperty]
        private GridLength _previewWidth = new GridLength(400, GridUnitType.Pixel);

        [ObservableProperty]
        private string _chatEngineName = string.Empty;

        [ObservableProperty]
        private string _chatModel = string.Empty;

        [ObservableProperty]
        private string _activeRuleSetName = string.Empty;

        [ObservableProperty]
        private GridLength _chatOutlineWidth = new GridLength(300);

        private GridLength _storedChatHeight = new GridLength(220, GridUnitType.Pixel);

        /// <summary>
        /// Chat starts hidden at height 0, and the stored 220 px is used the first time it is
        /// shown.
        /// </summary>
        [ObservableProperty]
        private GridLength _chatHeight = new GridLength(0, GridUnitType.Pixel);

        [ObservableProperty]
        private bool _outlineVisible = true;

        private GridLength _storedOutlineWidth = new GridLength(300, GridUnitType.Pixel);

        [ObservableProperty]
        private GridLength _outlineWidth = new GridLength(300, GridUnitType.Pixel);

        [ObservableProperty]
        private int _outlineLevel = 3;

        [ObservableProperty]
        private bool _countVisible = true;

        [ObservableProperty]
        private bool _includeLinkedContent = true;

        [ObservableProperty]
        private bool _includeText = true;

        [ObservableProperty]
        private bool _implicitLineBreaks = true;

        [ObservableProperty]
        private bool _notesVisible = true;

        [ObservableProperty]
        private bool _alertsVisible = true;

        [ObservableProperty]
        private bool _slidesVisible = true;

        [ObservableProperty]
        private bool _spellingActive = true;

        [ObservableProperty]
        private string _themeName = "";

        [ObservableProperty]
        private string _translation = "";

        [ObservableProperty]
        private string _presentationTemplate = "";
        /// <summary>
        /// On hide, the live width is copied into the stored width before it is zeroed. Zeroing
        /// triggers OnPreviewWidthChanged, which ignores zero, so the stored width is kept.
        /// </summary>
        partial void OnPreviewVisibleChanged(bool value)
        {
            if (value)
                PreviewWidth = _storedPreviewWidth;
            else
            {
                _storedPreviewWidth = PreviewWidth;
                PreviewWidth = new GridLength(0, GridUnitType.Pixel);
            }
        }

        partial void OnPreviewWidthChanged(GridLength value)
        {
            // Sizes within 0.01 of zero count as collapsed and are not remembered. Negative sizes
            // are stored as their absolute value, and the unit is forced to pixels. For example,
            // dragging to 350 stores 350 px, and a later collapse to 0 keeps 350.
            if (Math.Abs(value.Value) > 0.01)
                _storedPreviewWidth = new GridLength(Math.Abs(value.Value), GridUnitType.Pixel);
        }
        /// <summary>
        /// Works the same way as the preview panel: showing restores _storedChatHeight, and hiding
        /// saves the live height and then zeroes it.
        /// </summary>
        partial void OnChatVisibleChanged(bool value)
        {
            if (value)
                ChatHeight = _storedChatHeight;
            else
            {
                _storedChatHeight = ChatHeight;
                ChatHeight = new GridLength(0, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Remembers any nonzero chat height as pixels, so a height the user drags is restored
        /// after hide and show.
        /// </summary>
        partial void OnChatHeightChanged(GridLength value)
        {
            if (Math.Abs(value.Value) > 0.01)
                _storedChatHeight = new GridLength(Math.Abs(value.Value), GridUnitType.Pixel);
        }
        /// <summary>
        /// Works the same way for the outline panel; zeroing the width does not overwrite the
        /// stored width because of the threshold below.
        /// </summary>
        partial void OnOutlineVisibleChanged(bool value)
        {
            if (value)
                OutlineWidth = _storedOutlineWidth;
            else
            {
                _storedOutlineWidth = OutlineWidth;
                OutlineWidth = new GridLength(0, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Remembers any nonzero outline width as pixels, and ignores a width of zero set while the
        /// panel is hidden.
        /// </summary>
        partial void OnOutlineWidthChanged(GridLength value)
        {
            if (Math.Abs(value.Value) > 0.01)
                _storedOutlineWidth = new GridLength(Math.Abs(value.Value), GridUnitType.Pixel);
        }
    }
}
