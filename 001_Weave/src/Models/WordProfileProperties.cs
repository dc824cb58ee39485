/*
 * Observable settings for a Word profile: CSS or template mode, file patterns, page size,
 * orientation and margins. DoSerialize flattens them into string pairs and DoDeserialize reads
 * them back, falling back key by key when a value is missing or does not parse. Decimals are
 * written with two places and parsed with the invariant culture, so a profile written under one
 * locale reads back the same under another.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class WordProfileProperties : WordProfilePropertiesBase {

    /// <summary>
    /// Both flags are computed from Mode, so a change to Mode must also notify IsCssMode and
    /// IsTemplateMode.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsCssMode))]
    [NotifyPropertyChangedFor(nameof(IsTemplateMode))]
    [ObservableProperty] private WordProfileMode _mode;
    [ObservableProperty] private string _cssFile = "{auto}.css";
    [ObservableProperty] private string _templateFile = "{default}";
    [ObservableProperty] private WordDocumentPageSize _pageSize = WordDocumentPageSize.A4;
    [ObservableProperty] private WordDocumentOrientation _orientation;
    /// <summary>
    /// New profiles start with 1.27 margins, but DoDeserialize falls back to 2.54 for a missing
    /// margin key, so a loaded profile without those keys differs from a new one.
    /// </summary>
    [ObservableProperty] private decimal _topMargin = 1.27m;
    [ObservableProperty] private decimal _bottomMargin = 1.27m;
    [ObservableProperty] private decimal _leftMargin = 1.27m;
    [ObservableProperty] private decimal _rightMargin = 1.27m;
    [ObservableProperty] private decimal _header = 1.00m;
    [ObservableProperty] private decimal _footer = 1.00m;

    public bool IsCssMode => Mode == WordProfileMode.Css;
    public bool IsTemplateMode => Mode == WordProfileMode.Template;

    protected override void DoSerialize(Dictionary<string, string> dict) {
        dict["Mode"] = $"{Mode}";
        // OutputFile comes from the base class; the ! operators only silence nullable warnings.
        dict["OutputFile"] = OutputFile!;
        dict["CssFile"] = CssFile!;
        dict["TemplateFile"] = TemplateFile!;
        dict["PageSize"] = $"{PageSize}";
        dict["Orientation"] = $"{Orientation}";
        // F2 keeps two decimals, so a margin of 1.2749 is stored as "1.27".
        dict["TopMargin"] = FormattableString.Invariant($"{TopMargin:F2}");
        dict["BottomMargin"] = FormattableString.Invariant($"{BottomMargin:F2}");
        dict["LeftMargin"] = FormattableString.Invariant($"{LeftMargin:F2}");
        dict["RightMargin"] = FormattableString.Invariant($"{RightMargin:F2}");
        dict["Header"] = FormattableString.Invariant($"{Header:F2}");
        dict["Footer"] = FormattableString.Invariant($"{Footer:F2}");
    }

    protected override void DoDeserialize(Dictionary<string, string> dict) {
        // A missing key reads as Css; an unparseable value falls back to the enum's zero member,
        // and Enum.TryParse also accepts a numeric string.
        Mode = Enum.TryParse<WordProfileMode>(dict.GetValueOrDefault("Mode", nameof(WordProfileMode.Css)), out var mode) ? mode : default;
        // String keys fall back only when absent, so an empty stored string is kept as is.
        OutputFile = dict.TryGetValue("OutputFile", out var outputFile) ? outputFile : "{auto}.docx";
        CssFile = dict.TryGetValue("CssFile", out var cssFile) ? cssFile : "{auto}.css";
        TemplateFile = dict.TryGetValue("TemplateFile", out var templateFile) ? templateFile : "{default}";
        PageSize = Enum.TryParse<WordDocumentPageSize>(dict.GetValueOrDefault("PageSize", nameof(WordDocumentPageSize.A4)), out var pageSize) ? pageSize : WordDocumentPageSize.A4;
        Orientation = Enum.TryParse<WordDocumentOrientation>(dict.GetValueOrDefault("Orientation", nameof(WordDocumentOrientation.Portrait)), out var orientation) ? orientation : default;
        TopMargin = decimal.TryParse(dict.GetValueOrDefault("TopMargin", "2.54"), NumberStyles.Float, CultureInfo.InvariantCulture, out var topMargin) ? topMargin : 2.54m;
        BottomMargin = decimal.TryParse(dict.GetValueOrDefault("BottomMargin", "2.54"), NumberStyles.Float, CultureInfo.InvariantCulture, out var bottomMargin) ? bottomMargin : 2.54m;
        LeftMargin = decimal.TryParse(dict.GetValueOrDefault("LeftMargin", "2.54"), NumberStyles.Float, CultureInfo.InvariantCulture, out var leftMargin) ? leftMargin : 2.54m;
        RightMargin = decimal.TryParse(dict.GetValueOrDefault("RightMargin", "2.54"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rightMargin) ? rightMargin : 2.54m;
        // Header and footer fall back to 1.27, not to the 2.54 used for margins.
        Header = decimal.TryParse(dict.GetValueOrDefault("Header", "1.27"), NumberStyles.Float, CultureInfo.InvariantCulture, out var header) ? header : 1.27m;
        Footer = decimal.TryParse(dict.GetValueOrDefault("Footer", "1.27"), NumberStyles.Float, CultureInfo.InvariantCulture, out var footer) ? footer : 1.27m;
    }

}
