/*
 * Holds a slide template as editable key=value text and keeps a parsed model in step with it. Each
 * text change and each load runs Check, which resets every setting to its default and re-reads the
 * text line by line into global settings, the slide types in Types, and their blocks. Keys are
 * global ("aspect"), type-scoped ("[type].rows") or block-scoped ("[type].[block].font"), and
 * problems become warnings rather than exceptions. Build writes the parsed model back in the same
 * key format, while saving writes the raw text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Weave;
using Weave.Models;

namespace PowerpointGen;

public class PresentationTemplate : BaseDocument
{

    public BindableText Text { get; } = new BindableText();

    public AspectRatio Aspect { get; set; } = AspectRatio.Ratio16x9;
    public RgbColor? BackgroundColor { get; set; }
    public string? BackgroundImagePath { get; set; }
    public string? TransitionType { get; set; }
    public int? TransitionMs { get; set; }

    /// <summary>
    /// Defaults to Calibri 24 pt in #222222. Reset repeats these values, so the two must be kept
    /// the same.
    /// </summary>
    public FontSpec Font { get; set; } = new()
    {
        Name = "Calibri",
        SizePt = 24,
        Color = new RgbColor() { R = 0x22, G = 0x22, B = 0x22 },
        Style = FontStyle.Regular
    };

    /// <summary>
    /// Type ids match case-insensitively, so [Title] and [title] name the same slide type.
    /// </summary>
    public Dictionary<string, SlideDefinition> Types { get; } = new(StringComparer.OrdinalIgnoreCase);

    public SlideDefinition GetTypeOrThrow(string typeId)
    {
        if (!Types.TryGetValue(typeId, out var t))
            throw new InvalidOperationException("Slide type '" + typeId + "' not found.");
        return t;
    }

    public PresentationTemplate()
    {
        // Every edit of the text re-parses the template and marks the document changed. The
        // warnings returned by Check are dropped here.
        Text.PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName != null && args.PropertyName.Equals("Text"))
            {
                Check();
                IsChanged = true;
            }
        };
    }

    /// <summary>
    /// Reset leaves Text untouched. Clearing Types matters because Check calls Reset first, so
    /// types deleted from the text also disappear from the model.
    /// </summary>
    public void Reset()
    {
        Aspect = AspectRatio.Ratio16x9;
        BackgroundColor = null;
        BackgroundImagePath = null;
        TransitionType = null;
        TransitionMs = null;
        Font = new FontSpec()
        {
            Name = "Calibri",
            SizePt = 24,
            Color = new RgbColor() { R = 0x22, G = 0x22, B = 0x22 },
            Style = FontStyle.Regular
        };
        Types.Clear();
    }

    protected override async Task DoSaveAsync(StreamWriter writer)
    {
        await Text.SaveAsync(writer);
        IsChanged = false;
    }

    public string Build()
    {
        var sb = new StringBuilder();

        // Any aspect other than 4:3 is written as 16x9.
        sb.AppendLine($"aspect={(Aspect == AspectRatio.Ratio4x3 ? "4x3" : "16x9")}");
        // A color wins over an image path when both are set, so at most one background line is
        // written.
        if (BackgroundColor is not null) sb.AppendLine($"background={BackgroundColor.ToHex()}");
        else if (!string.IsNullOrWhiteSpace(BackgroundImagePath)) sb.AppendLine($"background={BackgroundImagePath}");
        // The transition is written only when a type is set, and a missing duration becomes 0. For
        // example, "transition=fade,0" is read back by Check as TransitionMs = 0.
        if (!string.IsNullOrWhiteSpace(TransitionType)) sb.AppendLine($"transition={TransitionType},{TransitionMs ?? 0}");

        sb.AppendLine($"font={Font}");

        foreach (var type in Types.Keys)
        {
            sb.AppendLine();

            var t = Types[type];
            if (t.BackgroundColor is not null) sb.AppendLine($"[{type}].background={t.BackgroundColor.ToHex()}");
            else if (!string.IsNullOrWhiteSpace(t.BackgroundImagePath)) sb.AppendLine($"[{type}].background={t.BackgroundImagePath}");

            // Margins are written in invariant culture, so decimals use a dot and the comma stays
            // the field separator that ParseMargin splits on.
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"[{type}].margin={t.Margin.Left},{t.Margin.Top},{t.Margin.Right},{t.Margin.Bottom}"));
            sb.AppendLine($"[{type}].rows={string.Join(",", t.RowPercents.Select(x => x.ToString(CultureInfo.InvariantCulture)))}");
            sb.AppendLine($"[{type}].columns={string.Join(",", t.ColPercents.Select(x => x.ToString(CultureInfo.InvariantCulture)))}");

            if (!t.Font.IsInherited)
                sb.AppendLine($"[{type}].font={t.Font}");

            foreach (var blockKey in t.Blocks.Keys)
            {
                SaveBlock(t.Blocks[blockKey], sb, type, blockKey);
            }
            // The default block is written with an empty block id, for example
            // "[title].[].position=0,0", which GetOrCreateBlock maps back to DefaultBlock.
            SaveBlock(t.DefaultBlock, sb, type, "");
        }

        return sb.ToString();
    }

    static void SaveBlock(BlockDefinition block, StringBuilder sb, string typeId, string blockId)
    {
        // Spans are written only when one of them exceeds 1. ParseBlockPosition fills in missing
        // spans with 1, so both forms read back the same.
        if (block.RowSpan > 1 || block.ColSpan > 1)
            sb.AppendLine($"[{typeId}].[{blockId}].position={block.Row},{block.Col},{block.RowSpan},{block.ColSpan}");
        else
            sb.AppendLine($"[{typeId}].[{blockId}].position={block.Row},{block.Col}");
        sb.AppendLine($"[{typeId}].[{blockId}].alignment={block.Alignment}");
        if (!block.Font.IsInherited)
            sb.AppendLine($"[{typeId}].[{blockId}].font={block.Font}");
    }

    protected override async Task DoLoadAsync(StreamReader reader)
    {
        await Text.LoadAsync(reader);
        IsChanged = false;
        Check();
    }

    public string[] Check()
    {
        var warns = new List<string>();

        // Every parse starts from the defaults, so a property removed from the text reverts
        // instead of keeping its old value.
        Reset();

        // CRLF is normalized first. ln counts every line from 1, including blank and comment
        // lines, so warnings point at the editor line.
        var lines = Text.Text.Replace("\r\n", "\n").Split('\n');
        int ln = 0;
        foreach (var raw in lines)
        {
            ln++;
            try
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#") || line.StartsWith("//")) continue;

                // Lines without '=' are skipped without a warning. Splitting at the first '=' lets
                // the value itself contain '='.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;

                string key = line[..eq].Trim();
                string value = line[(eq + 1)..].Trim();

                // global
                if (!key.StartsWith("["))
                {
                    // Global keys match case-insensitively. Unknown ones are reported with their
                    // line number, and parsing goes on.
                    switch (key.ToLowerInvariant())
                    {
                        case "aspect": Aspect = ParseAspect(value); break;
                        case "background": ParseBackground(value, out var bcolor, out var bpath); BackgroundColor = bcolor; BackgroundImagePath = bpath; break;
                        case "transition":
                            var tx = value.Split(',', StringSplitOptions.TrimEntries);
                            TransitionType = tx.ElementAtOrDefault(0);
                            if (int.TryParse(tx.ElementAtOrDefault(1), out var ms)) TransitionMs = ms;
                            break;
                        case "font.name": Font.Name = value; break;
                        case "font.size": Font.SizePt = FontSpec.ParseSize(value); break;
                        case "font.color": Font.Color = FontSpec.ParseColor(value); break;
                        case "font.style": Font.Style = FontSpec.ParseStyle(value); break;
                        // Unlike the type and block forms below, a whole global font spec is
                        // merged over FontSpec.Inherit() before it replaces Font.
                        case "font": Font = FontSpec.Parse(value).MergeOver(FontSpec.Inherit()); break;
                        default: warns.Add($"Unknown global property: {key} at line {ln}: {raw}"); break;
                    }
                    continue;
                }

                // type-level / block-level routes
                var routePattern = @"^\[[^\]]+\](?:\.\[[^\]]*\])?\.";
                // Rejects keys such as "[title]" or "[title]x" that do not continue with '.' after
                // the bracketed type and the optional bracketed block.
                if (!Regex.IsMatch(key, routePattern))
                {
                    warns.Add($"Malformed Key: {key} at line {ln}: {raw}");
                    continue;
                }

                // block-scoped: [type].[block].prop
                var mb = RxBlockScoped.Match(key);
                if (mb.Success)
                {
                    var typeId = mb.Groups["type"].Value;
                    var blockId = mb.Groups["block"].Value;
                    var prop = mb.Groups["prop"].Value.ToLowerInvariant();

                    var type = GetOrCreateType(this, typeId);
                    // An empty block id, as in "[title].[].alignment", addresses the type's
                    // DefaultBlock.
                    var block = GetOrCreateBlock(type, blockId);

                    switch (prop)
                    {
                        case "position":
                            // For example, "1,2,3" sets row 1, column 2, row span 3 and column
                            // span 1.
                            ParseBlockPosition(value, out var row, out var col, out var rowspan, out var colspan);
                            block.Row = row;
                            block.Col = col;
                            block.RowSpan = rowspan;
                            block.ColSpan = colspan;
                            break;
                        case "alignment": block.Alignment = ParseBlockAlign(value); break;
                        case "font.name": block.Font.Name = value; break;
                        case "font.size": block.Font.SizePt = FontSpec.ParseSize(value); break;
                        case "font.color": block.Font.Color = FontSpec.ParseColor(value); break;
                        case "font.style": block.Font.Style = FontSpec.ParseStyle(value); break;
                        case "font": block.Font = FontSpec.Parse(value); break;
                        default: warns.Add($"Unknown block property: {key} at line {ln}: {raw}"); break;
                    }
                    continue;
                }

                // type-scoped: [type].prop
                var mt = RxTypeScoped.Match(key);
                if (mt.Success)
                {
                    var typeId = mt.Groups["type"].Value;
                    var prop = mt.Groups["rest"].Value.ToLowerInvariant();
                    var type = GetOrCreateType(this, typeId);

                    switch (prop)
                    {
                        case "background": ParseBackground(value, out var c1, out var p1); type.BackgroundColor = c1; type.BackgroundImagePath = p1; break;
                        case "margin": type.Margin = ParseMargin(value); break;
                        case "columns": type.ColPercents = ParsePercents(value); break;
                        case "rows": type.RowPercents = ParsePercents(value); break;
                        case "font.name": type.Font.Name = value; break;
                        case "font.size": type.Font.SizePt = FontSpec.ParseSize(value); break;
                        case "font.color": type.Font.Color = FontSpec.ParseColor(value); break;
                        case "font.style": type.Font.Style = FontSpec.ParseStyle(value); break;
                        case "font": type.Font = FontSpec.Parse(value); break;
                        default: warns.Add($"Unknown type property: {key} at line {ln}: {raw}"); break;
                    }
                    continue;
                }

                warns.Add($"Unknown key: {key} at line {ln}: {raw}");
            }
            catch (Exception ex)
            {
                warns.Add("Unknown Error: " + ex.Message);
                warns.Add(ex.StackTrace?? "(stack trace unavailable)");
                Logger.Send(ex);
            }
        }

        return warns.ToArray();
    }

    /// <summary>
    /// Takes exactly four comma-separated values, read as left, top, right and bottom in invariant
    /// culture. An unreadable part becomes 0, and any other count gives a zero margin; for example,
    /// "10,20,x,5" yields 10,20,0,5 and "10,20" yields 0,0,0,0.
    /// </summary>
    public static Thickness ParseMargin(string val)
    {
        var margin = new Thickness(0);
        var split = val.Split(",");
        if (split.Length == 4)
            margin = new Thickness(double.TryParse(split[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double l) ? l : 0, double.TryParse(split[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double t) ? t : 0, double.TryParse(split[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0, double.TryParse(split[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) ? b : 0);
        return margin;
    }

    /// <summary>
    /// Neither pattern is anchored at the start; the route check in Check ensures that keys begin
    /// with the bracketed type. The block prop group excludes '=', which a key cannot contain after
    /// the split.
    /// </summary>
    static readonly Regex RxTypeScoped = new(@"\[(?<type>[^\]]+)\]\.(?<rest>.+)$", RegexOptions.Compiled);
    static readonly Regex RxBlockScoped = new(@"\[(?<type>[^\]]+)\]\.\[(?<block>[^\]]*)\]\.(?<prop>[^=]+)$", RegexOptions.Compiled);

    /// <summary>
    /// A type keeps the id spelling from the first line that mentions it.
    /// </summary>
    private static SlideDefinition GetOrCreateType(PresentationTemplate tpl, string typeId)
    {
        if (!tpl.Types.TryGetValue(typeId, out var t))
        {
            t = new SlideDefinition() { TypeId = typeId };
            tpl.Types[typeId] = t;
        }
        return t;
    }

    private static BlockDefinition GetOrCreateBlock(SlideDefinition t, string blockId)
    {
        if (string.IsNullOrEmpty(blockId)) return t.DefaultBlock;
        if (!t.Blocks.TryGetValue(blockId, out var b))
        {
            b = new BlockDefinition { BlockId = blockId };
            t.Blocks[blockId] = b;
        }
        return b;
    }

    // -------------------------
    // Parsing helpers
    // -------------------------
    private static AspectRatio ParseAspect(string s)
    {
        s = s.Trim().ToLowerInvariant();
        // Any value containing "4x3" selects 4:3; everything else, including typos, gives 16:9.
        if (s.Contains("4x3")) return AspectRatio.Ratio4x3;
        return AspectRatio.Ratio16x9;
    }

    private static List<double> ParsePercents(string csv)
    {
        // Empty entries are dropped, so "30, ,70" gives [30, 70]. An unparsable number throws
        // FormatException, which Check turns into a warning.
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Select(x => double.Parse(x, CultureInfo.InvariantCulture))
                            .ToList();
    }
    private static void ParseBackground(string value, out RgbColor? color, out string? path)
    {
        // An empty value clears both outputs. A leading '#' means a hex color read by
        // RgbColor.FromHex, and anything else is taken as an image path.
        color = null; path = null;
        if (string.IsNullOrWhiteSpace(value)) return;
        var v = value.Trim();
        if (v.StartsWith("#")) { color = RgbColor.FromHex(v); return; }
        path = v;
    }

    private static void ParseBlockPosition(string csv, out int row, out int col, out int rowspan, out int colspan)
    {
        var parts = csv.Split(',', StringSplitOptions.TrimEntries);
        // Fewer than two parts throws here, and a non-integer part makes int.Parse throw; Check
        // reports either case as a warning.
        if (parts.Length < 2) throw new FormatException("position requires row,col,[rowspan],[colspan]");
        row = int.Parse(parts[0]);
        col = int.Parse(parts[1]);
        rowspan = int.Parse(parts.Length > 2 ? parts[2] : "1");
        colspan = int.Parse(parts.Length > 3 ? parts[3] : "1");
    }

    private static TextAlign ParseBlockAlign(string s)
    {
        // Names match case-insensitively, and an unknown name falls back to MiddleCenter.
        if (!Enum.TryParse(s, true,out TextAlign align))
            return TextAlign.MiddleCenter;
        return align;
    }

    private static int ParseAdvance(string s)
    {
        if (!int.TryParse(s, out var ms)) return 0;
        return ms;
    }
}
