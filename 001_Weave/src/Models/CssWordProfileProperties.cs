/*
 * Holds the observable settings for CSS-based Word export (stylesheet name, page size,
 * orientation, margins, header and footer distances, page-number flag) and round-trips them
 * through a string dictionary. Margins are written with two decimals and parsed back in the
 * invariant culture, so stored text does not depend on the user's locale. Missing or unparsable
 * entries fall back to the same values the field initialisers use.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class CssWordProfileProperties : WordProfilePropertiesBase
{
    [ObservableProperty]
    private string _cssFile = "{auto}.css";

    [ObservableProperty]
    private WordDocumentPageSize _pageSize = WordDocumentPageSize.A4;

    [ObservableProperty]
    private WordDocumentOrientation _orientation;

    [ObservableProperty]
    private decimal _topMargin = 1.27m;

    [ObservableProperty]
    private decimal _bottomMargin = 1.27m;

    [ObservableProperty]
    private decimal _leftMargin = 1.27m;

    [ObservableProperty]
    private decimal _rightMargin = 1.27m;

    [ObservableProperty]
    private decimal _header = 1.00m;

    [ObservableProperty]
    private decimal _footer = 1.00m;

    [ObservableProperty]
    private bool _showPageNumber;

    protected override void DoSerialize(System.Collections.Generic.Dictionary<string,string> dict)
    {
        // OutputFile comes from the base class but is saved here with the CSS settings.
        dict["OutputFile"] = OutputFile;
        dict["CssFile"] = CssFile;
        dict["PageSize"] = $"{PageSize}";
        dict["Orientation"] = $"{Orientation}";
        // F2 keeps two decimal places, so 1.2345 is stored as "1.23" and reloads as 1.23.
        dict["TopMargin"] = FormattableString.Invariant($"{TopMargin:F2}");
        dict["BottomMargin"] = FormattableString.Invariant($"{BottomMargin:F2}");
        dict["LeftMargin"] = FormattableString.Invariant($"{LeftMargin:F2}");
        dict["RightMargin"] = FormattableString.Invariant($"{RightMargin:F2}");
        dict["Header"] = FormattableString.Invariant($"{Header:F2}");
        dict["Footer"] = FormattableString.Invariant($"{Footer:F2}");
        dict["ShowPageNumber"] = $"{ShowPageNumber}";
    }

    protected override void DoDeserialize(System.Collections.Generic.Dictionary<string,string> dict)
    {
        // A missing OutputFile entry becomes "{auto}.docx".
        OutputFile = dict.TryGetValue("OutputFile", out var outputfile) ? outputfile : "{auto}.docx";
        CssFile = dict.TryGetValue("CssFile", out var cssfile) ? cssfile : "{auto}.css";
        // A missing key supplies "A4" to the parser; an unrecognised name also ends at A4.
        PageSize = Enum.TryParse<WordDocumentPageSize>(dict.GetValueOrDefault("PageSize", "A4"), out var pagesize) ? pagesize : WordDocumentPageSize.A4;
        Orientation = Enum.TryParse<WordDocumentOrientation>(dict.GetValueOrDefault("Orientation", "Portrait"), out var orientation) ? orientation : WordDocumentOrientation.Portrait;
        // Float style with the invariant culture expects "." as the separator and allows no
        // thousands separator, so "1,27" fails to parse and the margin becomes 1.27.
        TopMargin = decimal.TryParse(dict.GetValueOrDefault("TopMargin", "1.27"), NumberStyles.Float, CultureInfo.InvariantCulture, out var topmargin) ? topmargin : 1.27m;
        BottomMargin = decimal.TryParse(dict.GetValueOrDefault("BottomMargin", "1.27"), NumberStyles.Float, CultureInfo.InvariantCulture, out var bottommargin) ? bottommargin : 1.27m;
        LeftMargin = decimal.TryParse(dict.GetValueOrDefault("LeftMargin", "1.27"), NumberStyles.Float, CultureInfo.InvariantCulture, out var leftmargin) ? leftmargin : 1.27m;
        RightMargin = decimal.TryParse(dict.GetValueOrDefault("RightMargin", "1.27"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rightmargin) ? rightmargin : 1.27m;
        Header = decimal.TryParse(dict.GetValueOrDefault("Header", "1.00"), NumberStyles.Float, CultureInfo.InvariantCulture, out var header) ? header : 1.00m;
        Footer = decimal.TryParse(dict.GetValueOrDefault("Footer", "1.00"), NumberStyles.Float, CultureInfo.InvariantCulture, out var footer) ? footer : 1.00m;
        // bool.TryParse accepts only "True" or "False" in any case; any other text gives false.
        ShowPageNumber = bool.TryParse(dict.GetValueOrDefault("ShowPageNumber", "False"), out var showpagenumber) ? showpagenumber : false;
    }
}
