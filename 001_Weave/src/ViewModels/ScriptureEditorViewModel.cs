/*
 * Backs a dialog for choosing a scripture passage from an XML translation document, drilling down
 * from BIBLEBOOK to CHAPTER to VERS elements. Each selection command sets its own level, clears
 * every level below it and rebuilds the next list, so no list keeps items from an earlier choice.
 * Each selection command and each change of a display flag calls UpdatePreview, which builds a
 * ScriptureLink and renders Preview through ScriptureUtils.GetText. Ok copies the current
 * selection back into the ScriptureLink given to the constructor, while Cancel leaves it
 * untouched. The converter reads one named attribute from an XElement for display bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Weave.Controls;
using Weave.Utils;

namespace Weave.ViewModels;

/// <summary>
/// Yields the value of the attribute named by AttributeName, or null when the value is not an
/// XElement or lacks that attribute.
/// </summary>
public class XElementAttributeConverter : Avalonia.Data.Converters.IValueConverter
{
    public string AttributeName { get; set; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is XElement elem)
        {
            return elem.Attribute(AttributeName)?.Value;
        }
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
public partial class ScriptureEditorViewModel : ViewModelBase, IDialogViewModel
{
    [ObservableProperty]
    private ScriptureLink _link;
    [ObservableProperty]
    private bool _individualLines;
    partial void OnIndividualLinesChanged(bool value)
    {
        UpdatePreview();
    }
    [ObservableProperty]
    private bool _showVerses;
    partial void OnShowVersesChanged(bool value)
    {
        UpdatePreview();
    }
    [ObservableProperty]
    private bool _showReference;
    partial void OnShowReferenceChanged(bool value)
    {
        UpdatePreview();
    }

    private readonly Func<string, Task> _selected;
    [ObservableProperty]
    private XDocument _translation;
    /// <summary>
    /// The generated setter stores the field before this runs, so _translation already holds the
    /// new document. The chapter and verse lists are dropped because they came from the old
    /// document.
    /// </summary>
    partial void OnTranslationChanged(XDocument value)
    {
        Books = new ObservableCollection<XElement>(_translation.Descendants("BIBLEBOOK"));
        Chapters = null;
        VersesFrom = null;
        VersesTo = null;
        UpdatePreview();
    }

    [ObservableProperty]
    private ObservableCollection<XElement> _books;
    [ObservableProperty]
    private XElement _book;
    [ObservableProperty]
    private ObservableCollection<XElement> _chapters;
    [ObservableProperty]
    private XElement _chapter;
    [ObservableProperty]
    private ObservableCollection<XElement> _versesFrom;
    [ObservableProperty]
    private XElement _verseFrom;
    [ObservableProperty]
    private ObservableCollection<XElement> _versesTo;
    [ObservableProperty]
    private XElement _verseTo;
    [ObservableProperty]
    private string _preview;

    public ScriptureEditorViewModel(XDocument translation, ScriptureLink link)
    {
        Link = link;
        // Setting Translation fills Books and renders a first preview before any selection exists.
        Translation = translation;
        // With no link, the dialog starts with nothing selected. Otherwise each level is restored
        // by matching the link's strings against the cnumber and vnumber attributes. A level with
        // no match stays null, and so does the list below it.
        if (link is not null)
        {
            Book = ScriptureUtils.FindBook(Translation, link.Book);
            Chapters = Book != null ? new ObservableCollection<XElement>(Book.Descendants("CHAPTER")) : null;
            Chapter = Book?.Descendants("CHAPTER").FirstOrDefault(x => string.Equals(link.ChapterFrom, x.Attribute("cnumber")?.Value));
            VersesFrom = Chapter != null ? new ObservableCollection<XElement>(Chapter.Descendants("VERS")) : null;
            VerseFrom = Chapter?.Descendants("VERS").FirstOrDefault(x => string.Equals(link.VerseFrom, x.Attribute("vnumber")?.Value));
            // The end-verse list is built only when the link's start verse parses as a number. It
            // keeps verses numbered at or above that number and skips verses whose vnumber does
            // not parse.
            VersesTo = VersesFrom != null && int.TryParse(link.VerseFrom, out var vFrom)
                ? new ObservableCollection<XElement>(VersesFrom.Where(x => int.TryParse(x.Attribute("vnumber")?.Value, out var n) && n >= vFrom))
                : null;
            VerseTo = Chapter?.Descendants("VERS").FirstOrDefault(x => string.Equals(link.VerseTo, x.Attribute("vnumber")?.Value));

            // These setters call UpdatePreview only when a value actually changes, so the explicit
            // call below makes sure a preview is rendered in every case.
            IndividualLines = link.IndividualLines;
            ShowVerses = link.ShowVerses;
            ShowReference = link.ShowReference;
            UpdatePreview();
        }
    }

    [RelayCommand]
    private void SelectBook(XElement element)
    {
        Book = element;
        Chapter = null;
        VerseFrom = null;
        VerseTo = null;
        Chapters = new ObservableCollection<XElement>(element.Descendants("CHAPTER"));
        VersesFrom = null;
        VersesTo = null;
        UpdatePreview();
    }

    [RelayCommand]
    private void SelectChapter(XElement element)
    {
        Chapter = element;
        VerseFrom = null;
        VerseTo = null;
        VersesFrom = new ObservableCollection<XElement>(element.Descendants("VERS"));
        VersesTo = null;

        UpdatePreview();
    }

    [RelayCommand]
    private void SelectVerseFrom(XElement element)
    {
        VerseFrom = element;
        VerseTo = null;
        // Example: choosing verse 5 in a 20-verse chapter leaves verses 5 to 20 as end choices. If
        // VersesFrom is null, the list is empty rather than null. If the start number does not
        // parse, VersesTo is null.
        if (int.TryParse(VerseFrom.Attribute("vnumber")?.Value, out var vFrom))
        {
            var versesTo = VersesFrom?.Where(x => int.TryParse(x.Attribute("vnumber")?.Value, out var n) && n >= vFrom) ?? [];
            VersesTo = new ObservableCollection<XElement>(versesTo);
        }
        else
        {
            VersesTo = null;
        }

        UpdatePreview();
    }

    [RelayCommand]
    private void SelectVerseTo(XElement element)
    {
        VerseTo = element;

        UpdatePreview();
    }

    public void UpdatePreview()
    {
        // A missing end verse falls back to the start verse, so choosing only verse 16 previews
        // verse 16 to 16. ChapterTo repeats the chapter, which keeps the passage within one
        // chapter.
        ScriptureLink link = new ScriptureLink
        {
            Book = Book?.Attribute("bname")?.Value ?? "",
            ChapterFrom = Chapter?.Attribute("cnumber")?.Value ?? "",
            VerseFrom = VerseFrom?.Attribute("vnumber")?.Value ?? "",
            VerseTo = VerseTo?.Attribute("vnumber")?.Value ?? VerseFrom?.Attribute("vnumber")?.Value ?? "",
            ChapterTo = Chapter?.Attribute("cnumber")?.Value ?? "",
            IndividualLines = IndividualLines,
            ShowVerses = ShowVerses,
            ShowReference = ShowReference
        };

        Preview = ScriptureUtils.GetText(Translation, Session.Translation, link);
    }

    public Task<bool> Ok()
    {
        // Unlike the preview, an end verse that was never chosen is stored as an empty string
        // rather than as the start verse.
        Link.Book = Book?.Attribute("bname")?.Value ?? "";
        Link.ChapterFrom = Chapter?.Attribute("cnumber")?.Value ?? "";
        Link.VerseFrom = VerseFrom?.Attribute("vnumber")?.Value ?? "";
        Link.VerseTo = VerseTo?.Attribute("vnumber")?.Value ?? "";
        Link.ChapterTo = Chapter?.Attribute("cnumber")?.Value ?? "";
        Link.IndividualLines = IndividualLines;
        Link.ShowVerses = ShowVerses;
        Link.ShowReference = ShowReference;

        return Task.FromResult(true);
    }

    /// <summary>
    /// Closes without touching Link.
    /// </summary>
    public Task<bool> Cancel()
    {
        return Task.FromResult(true);
    }
}
