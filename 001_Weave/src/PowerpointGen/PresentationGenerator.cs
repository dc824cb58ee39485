/*
 * Builds a .pptx with the Open XML SDK in one Generate call. It first creates one blank layout
 * under one slide master and a notes master, both with the same generated theme. Then it adds one
 * slide part per SlideInstance, whose background, fonts and margin fall back from the slide to its
 * type to the template. Image bytes come from data URIs, files beside the output path or
 * DialogHelper. ImageSharp identifies them before they are embedded in the slide part. The
 * presentation element that lists masters, slides and sizes is set last, once every part id it
 * references exists.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Weave.Controls;
using Weave.Services;
using Weave.Utils;
using Weave.ViewModels;
using A = DocumentFormat.OpenXml.Drawing;

namespace PowerpointGen
{
    /// <summary>
    /// Writes the slides as a .pptx at Path: one slide per SlideInstance, laid out by the template's slide type.
    /// </summary>
    public sealed class PresentationGenerator
    {
        /// <summary>
        /// Namespace declarations for the a, r and p prefixes, put into every element built from
        /// raw XML so its fragment parses.
        /// </summary>
        private const string Namespaces = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        /// <summary>
        /// A minimal shape tree, holding only the group's required properties, shared by layout,
        /// master and notes master.
        /// </summary>
        private const string EmptyTree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>";
        /// <summary>
        /// Maps each background and text slot to the theme colour of the same role; slides reuse it
        /// through masterClrMapping.
        /// </summary>
        private const string ColorMap = "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
            "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>";

        /// <summary>
        /// Transition element names; CreateTransition matches Template.TransitionType against them
        /// ignoring case.
        /// </summary>
        private static readonly string[] Transitions = ["blinds", "checker", "circle", "comb", "cover", "cut", "diamond", "dissolve", "fade",
            "newsflash", "plus", "pull", "push", "random", "randomBar", "split", "strips", "wedge", "wheel", "wipe", "zoom"];

        public PresentationTemplate Template { get; set; }
        public SlideInstance[] Slides { get; set; }
        /// <summary>
        /// Besides being the output file, its folder is the base for relative image paths in
        /// AddImage.
        /// </summary>
        public string Path { get; set; }

        public void Generate(ViewModelBase context)
        {
            // Only 4:3 gets the standard slide and notes sizes; any other aspect gets widescreen.
            bool standard = Template.Aspect == AspectRatio.Ratio4x3;
            var geometry = standard ? SlideGeometry.Standard(false) : SlideGeometry.Widescreen(false);

            using var document = PresentationDocument.Create(Path, PresentationDocumentType.Presentation);
            var presentationPart = document.AddPresentationPart();
            var masterPart = presentationPart.AddNewPart<SlideMasterPart>();
            masterPart.AddNewPart<ThemePart>().Theme = new A.Theme(ThemeXml());
            var layoutPart = masterPart.AddNewPart<SlideLayoutPart>();
            layoutPart.SlideLayout = new SlideLayout($"<p:sldLayout {Namespaces} type=\"blank\">{EmptyTree}<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            // The layout links back to its master, and the master's layout list below needs the
            // layout's relationship id, so the layout part is created first.
            layoutPart.AddPart(masterPart);
            // Master and layout ids must be at least 2147483648 and unique between them, hence
            // 2147483648 for the master below and 2147483649 here.
            masterPart.SlideMaster = new SlideMaster($"<p:sldMaster {Namespaces}>{EmptyTree}{ColorMap}" +
                $"<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"{masterPart.GetIdOfPart(layoutPart)}\"/></p:sldLayoutIdLst></p:sldMaster>");
            var notesMasterPart = presentationPart.AddNewPart<NotesMasterPart>();
            notesMasterPart.AddNewPart<ThemePart>().Theme = new A.Theme(ThemeXml());
            notesMasterPart.NotesMaster = new NotesMaster($"<p:notesMaster {Namespaces}>{EmptyTree}{ColorMap}</p:notesMaster>");

            var slideIds = new SlideIdList();
            foreach (var slide in Slides)
            {
                var type = Template.GetTypeOrThrow(slide.TypeId);
                var slidePart = presentationPart.AddNewPart<SlidePart>();
                // Every slide uses the one blank layout.
                slidePart.AddPart(layoutPart);
                slidePart.Slide = CreateSlide(context, slidePart, slide, type, geometry);
                if (!string.IsNullOrWhiteSpace(slide.Notes))
                    AddNotes(slidePart, notesMasterPart, slide.Notes, standard ? NotesGeometry.Standard : NotesGeometry.Widescreen);
                // Slide ids start at 256, the lowest the format allows, and count up: the third
                // slide gets 258.
                slideIds.Append(new SlideId { Id = (uint)(256 + slideIds.Count()), RelationshipId = presentationPart.GetIdOfPart(slidePart) });
            }

            // The children follow the schema's order: master list, notes master list, slide list,
            // slide size, notes size, default text style.
            presentationPart.Presentation = new Presentation(
                new SlideMasterIdList(new SlideMasterId { Id = 2147483648U, RelationshipId = presentationPart.GetIdOfPart(masterPart) }),
                new NotesMasterIdList(new NotesMasterId { Id = presentationPart.GetIdOfPart(notesMasterPart) }),
                slideIds,
                geometry.ToNative(),
                (standard ? NotesGeometry.Standard : NotesGeometry.Widescreen).ToNative(),
                new DefaultTextStyle());
        }

        private Slide CreateSlide(ViewModelBase context, SlidePart part, SlideInstance slide, SlideDefinition type, SlideGeometry geometry)
        {
            var tree = new ShapeTree(
                new NonVisualGroupShapeProperties(new NonVisualDrawingProperties { Id = 1U, Name = "" },
                    new NonVisualGroupShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
                new GroupShapeProperties());
            var data = new CommonSlideData();

            // A background image wins over a colour, each falling back from slide to type to
            // template. An image AddImage cannot load falls back to the colour, and with neither
            // the slide gets no background element.
            var color = slide.BackgroundColor ?? type.BackgroundColor ?? Template.BackgroundColor;
            var image = slide.BackgroundImagePath ?? type.BackgroundImagePath ?? Template.BackgroundImagePath;
            var background = string.IsNullOrWhiteSpace(image) ? null : AddImage(context, part, image);
            if (background is not null)
                data.Append(new Background(new BackgroundProperties(Stretched(background.Value.Id), new A.EffectList())));
            else if (color is not null)
                data.Append(new Background(new BackgroundProperties(Solid(color), new A.EffectList())));
            // The background must come before the shape tree inside the common slide data.
            data.Append(tree);

            // Blocks with empty or blank text produce no shape.
            foreach (var block in slide.Blocks.Where(b => !string.IsNullOrWhiteSpace(b.Text)))
            {
                // A block without BlockId uses the type's default block; an id the type does not
                // define skips the block.
                var definition = string.IsNullOrWhiteSpace(block.BlockId) ? type.DefaultBlock
                    : type.Blocks.TryGetValue(block.BlockId, out var b) ? b : null;
                if (definition is null)
                    continue;
                // Font settings on the block win over the type's, which win over the template's.
                var font = definition.Font.MergeOver(type.Font).MergeOver(Template.Font);
                var box = type.Measure(definition, geometry, slide.Margin ?? type.Margin);
                // The tree starts with two property children, so the first shape gets id 3 and the
                // next 4; id 1 is the group.
                var id = (uint)tree.ChildElements.Count + 1;

                var link = FileLink.Regex.Match(block.Text);
                if (link.Success)
                {
                    var target = link.Groups["inner"].Value;
                    var label = link.Groups["label"].Value;
                    // Only targets that look like image files are loaded. If loading or
                    // identifying fails, the block goes on to the video check and then becomes
                    // plain text showing the whole link.
                    var picture = target.LooksLikeImageFile() ? AddImage(context, part, target) : null;
                    if (picture is not null)
                    {
                        // Fit scales the picture into the block box keeping its aspect ratio.
                        tree.Append(CreatePicture(id, label, picture.Value.Id, Fit(box, picture.Value.Width, picture.Value.Height)));
                        continue;
                    }
                    if (target.LooksLikeVideoFile())
                    {
                        // A video is not embedded: its label is shown in white, which overrides
                        // the block's colour, over a box filled with a default-constructed
                        // RgbColor.
                        tree.Append(CreateText(id, box, definition.Alignment, label,
                            new FontSpec { Color = new RgbColor { R = 255, G = 255, B = 255 } }.MergeOver(font), new RgbColor()));
                        continue;
                    }
                }
                tree.Append(CreateText(id, box, definition.Alignment, block.Text, font, null));
            }

            var result = new Slide(data, new ColorMapOverride(new A.MasterColorMapping()));
            // The transition follows the colour map override, as the slide schema orders them.
            if (!string.IsNullOrWhiteSpace(Template.TransitionType))
                result.Append(CreateTransition(Template.TransitionType, Template.TransitionMs));
            return result;
        }

        private static Shape CreateText(uint id, BlockGeometry box, TextAlign alignment, string text, FontSpec font, RgbColor? fill)
        {
            var padding = SlideGeometry.Padding(false);
            // The vertical part of the alignment picks the anchor and the horizontal part the
            // paragraph alignment: MiddleRight anchors at the centre and aligns right.
            var anchor = alignment switch
            {
                TextAlign.TopLeft or TextAlign.TopCenter or TextAlign.TopRight => A.TextAnchoringTypeValues.Top,
                TextAlign.BottomLeft or TextAlign.BottomCenter or TextAlign.BottomRight => A.TextAnchoringTypeValues.Bottom,
                _ => A.TextAnchoringTypeValues.Center,
            };
            var align = alignment switch
            {
                TextAlign.TopLeft or TextAlign.MiddleLeft or TextAlign.BottomLeft => A.TextAlignmentTypeValues.Left,
                TextAlign.TopRight or TextAlign.MiddleRight or TextAlign.BottomRight => A.TextAlignmentTypeValues.Right,
                _ => A.TextAlignmentTypeValues.Center,
            };

            var properties = new ShapeProperties(box.ToNative(), new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle });
            if (fill is not null)
                properties.Append(Solid(fill));
            // Square wrapping with normal auto-fit asks for text that overflows the box to be
            // shrunk; the insets come from the shared padding.
            var body = new TextBody(
                new A.BodyProperties(new A.NormalAutoFit())
                {
                    Wrap = A.TextWrappingValues.Square, Anchor = anchor,
                    LeftInset = (int)padding.Left, TopInset = (int)padding.Top, RightInset = (int)padding.Right, BottomInset = (int)padding.Bottom,
                },
                new A.ListStyle());
            // CRLF is normalized first so no '\r' reaches the text, then each line becomes a
            // paragraph with a leading '> ' stripped. An empty line gets no run but still carries
            // end-of-paragraph properties, so its height follows the block's font.
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                var paragraph = new A.Paragraph(new A.ParagraphProperties { Alignment = align });
                var content = line.StartsWith("> ") ? line[2..] : line;
                if (content.Length > 0)
                    paragraph.Append(new A.Run(RunProperties<A.RunProperties>(font), new A.Text(content)));
                paragraph.Append(RunProperties<A.EndParagraphRunProperties>(font));
                body.Append(paragraph);
            }

            return new Shape(
                new NonVisualShapeProperties(new NonVisualDrawingProperties { Id = id, Name = $"Block {id}" },
                    new NonVisualShapeDrawingProperties(new A.ShapeLocks { NoGrouping = true }), new ApplicationNonVisualDrawingProperties()),
                properties, body);
        }

        /// <summary>
        /// Builds both run and end-of-paragraph properties. Size is in hundredths of a point with
        /// 24 pt as default, so 10.5 pt gives 1050.
        /// </summary>
        private static T RunProperties<T>(FontSpec font) where T : A.TextCharacterPropertiesType, new()
        {
            var style = font.Style ?? FontStyle.Regular;
            var properties = new T
            {
                Language = "en-US",
                FontSize = (int)Math.Round((font.SizePt ?? 24) * 100),
                Bold = style.HasFlag(FontStyle.Bold),
                Italic = style.HasFlag(FontStyle.Italic),
            };
            if (style.HasFlag(FontStyle.Underline))
                properties.Underline = A.TextUnderlineValues.Single;
            // The fill is appended before the latin font, the child order run properties require.
            if (font.Color is not null)
                properties.Append(Solid(font.Color));
            if (!string.IsNullOrWhiteSpace(font.Name))
                properties.Append(new A.LatinFont { Typeface = font.Name });
            return properties;
        }

        /// <summary>
        /// A blank name gives 'Picture {id}'; the aspect is locked and the image stretched over the
        /// box.
        /// </summary>
        private static Picture CreatePicture(uint id, string name, string relationshipId, BlockGeometry box) => new(
            new NonVisualPictureProperties(new NonVisualDrawingProperties { Id = id, Name = string.IsNullOrWhiteSpace(name) ? $"Picture {id}" : name },
                new NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true }), new ApplicationNonVisualDrawingProperties()),
            new BlipFill(new A.Blip { Embed = relationshipId }, new A.Stretch(new A.FillRectangle())),
            new ShapeProperties(box.ToNative(), new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }));

        /// <summary>
        /// Uses one scale for the tighter side, then centres the result: a 1000x500 image in a
        /// 400x400 box gets scale 0.4, becomes 400x200 and sits 100 below the box top. Only the
        /// image's aspect ratio affects the result.
        /// </summary>
        private static BlockGeometry Fit(BlockGeometry box, int width, int height)
        {
            double scale = Math.Min((double)box.Width / width, (double)box.Height / height);
            int w = (int)(width * scale), h = (int)(height * scale);
            return new BlockGeometry(box.Left + (box.Width - w) / 2, box.Top + (box.Height - h) / 2, w, h);
        }

        /// <summary>
        /// Adds the image a path or Markdown link names (a data URI, a file beside the presentation or a folder tag) to the slide.
        /// </summary>
        private (string Id, int Width, int Height)? AddImage(ViewModelBase context, SlidePart part, string target)
        {
            // A whole Markdown link is reduced to its target, and a file URI to its local path.
            var link = FileLink.Regex.Match(target);
            if (link.Success)
                target = link.Groups["inner"].Value;
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.IsFile)
                target = uri.LocalPath;

            byte[]? bytes = null;
            // The text after the first comma is decoded as base64.
            if (target.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                bytes = Convert.FromBase64String(target[(target.IndexOf(',') + 1)..]);
            else
            {
                // Relative targets resolve against the output file's folder; Path.Combine returns
                // a rooted target as it is.
                var local = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? "", target);
                if (File.Exists(local))
                    bytes = File.ReadAllBytes(local);
                else if (DialogHelper.GetRelativeFileAsync(context, target).GetAwaiter().GetResult() is { } file)
                {
                    using var stream = file.OpenReadAsync().GetAwaiter().GetResult();
                    using var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }
            }
            // Null tells callers to fall back, to a background colour or to text.
            if (bytes is null)
                return null;

            // A null info or format skips the image; the format's MIME type sets the image part's
            // content type.
            var info = SixLabors.ImageSharp.Image.Identify(bytes, out var format);
            if (info is null || format is null)
                return null;
            var imagePart = part.AddImagePart(format.DefaultMimeType);
            using (var stream = new MemoryStream(bytes))
                imagePart.FeedData(stream);
            return (part.GetIdOfPart(imagePart), info.Width, info.Height);
        }

        private static void AddNotes(SlidePart slidePart, NotesMasterPart notesMasterPart, string notes, NotesGeometry geometry)
        {
            var notesPart = slidePart.AddNewPart<NotesSlidePart>();
            // The notes slide links to its slide and to the notes master.
            notesPart.AddPart(slidePart);
            notesPart.AddPart(notesMasterPart);
            // The notes box starts an eighth of the width from the left and halfway down, three
            // quarters wide and three eighths high, so it ends at 7/8 of the page height.
            var box = new BlockGeometry(geometry.Width / 8, geometry.Height / 2, geometry.Width * 3 / 4, geometry.Height * 3 / 8);
            var body = new TextBody(new A.BodyProperties(), new A.ListStyle());
            // Each line is its own paragraph; an empty line gives a run with empty text.
            foreach (var line in notes.Replace("\r\n", "\n").Split('\n'))
                body.Append(new A.Paragraph(new A.Run(new A.Text(line))));
            notesPart.NotesSlide = new NotesSlide(
                new CommonSlideData(new ShapeTree(
                    new NonVisualGroupShapeProperties(new NonVisualDrawingProperties { Id = 1U, Name = "" },
                        new NonVisualGroupShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
                    new GroupShapeProperties(),
                    new Shape(
                        new NonVisualShapeProperties(new NonVisualDrawingProperties { Id = 2U, Name = "Notes" },
                            new NonVisualShapeDrawingProperties(new A.ShapeLocks { NoGrouping = true }),
                            new ApplicationNonVisualDrawingProperties(new PlaceholderShape { Type = PlaceholderValues.Body, Index = 1U })),
                        new ShapeProperties(box.ToNative()),
                        body))),
                new ColorMapOverride(new A.MasterColorMapping()));
        }

        private static Transition CreateTransition(string type, int? ms)
        {
            // An unknown name still gives a transition element, but with no effect child, so only
            // the speed is set.
            var name = Transitions.FirstOrDefault(t => t.Equals(type, StringComparison.OrdinalIgnoreCase));
            // Null gives med, up to 500 ms fast, up to 750 med, longer slow: 600 ms gives med.
            var speed = ms is null ? "med" : ms <= 500 ? "fast" : ms <= 750 ? "med" : "slow";
            return new Transition($"<p:transition {Namespaces} spd=\"{speed}\">{(name is null ? "" : $"<p:{name}/>")}</p:transition>");
        }

        /// <summary>
        /// Drops the first character of ToHex, since srgbClr takes only the six hex digits.
        /// </summary>
        private static A.SolidFill Solid(RgbColor color) => new(new A.RgbColorModelHex { Val = color.ToHex()[1..] });

        private static A.BlipFill Stretched(string relationshipId) =>
            new(new A.Blip { Embed = relationshipId }, new A.Stretch(new A.FillRectangle()));

        /// <summary>
        /// A fixed theme holding the colour slots ColorMap refers to and Calibri as heading and
        /// body font. Each format-style list has three plain entries, the fewest the schema allows.
        /// </summary>
        private static string ThemeXml()
        {
            string Scheme(string name, string color) => $"<a:{name}><a:srgbClr val=\"{color}\"/></a:{name}>";
            string Three(string style) => string.Concat(Enumerable.Repeat(style, 3));
            const string Fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            const string Font = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            return "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Weave\"><a:themeElements>" +
                "<a:clrScheme name=\"Weave\">" + Scheme("dk1", "000000") + Scheme("lt1", "FFFFFF") + Scheme("dk2", "1F497D") + Scheme("lt2", "EEECE1") +
                Scheme("accent1", "4F81BD") + Scheme("accent2", "C0504D") + Scheme("accent3", "9BBB59") + Scheme("accent4", "8064A2") +
                Scheme("accent5", "4BACC6") + Scheme("accent6", "F79646") + Scheme("hlink", "0000FF") + Scheme("folHlink", "800080") + "</a:clrScheme>" +
                $"<a:fontScheme name=\"Weave\"><a:majorFont>{Font}</a:majorFont><a:minorFont>{Font}</a:minorFont></a:fontScheme>" +
                $"<a:fmtScheme name=\"Weave\"><a:fillStyleLst>{Three(Fill)}</a:fillStyleLst>" +
                $"<a:lnStyleLst>{Three($"<a:ln w=\"9525\">{Fill}</a:ln>")}</a:lnStyleLst>" +
                $"<a:effectStyleLst>{Three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst>" +
                $"<a:bgFillStyleLst>{Three(Fill)}</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
        }
    }
}
