/*
 * Builds a two-slide deck from a template and markdown with PresentationGenerator and reads the
 * .pptx back with the Open XML SDK. The template text sets aspect, background, transition, font
 * and the layout of the content type, while the parsed slides supply title, body, picture and
 * notes. The asserts check validity, sizes in EMU, text, font runs, backgrounds, transition and
 * notes. It then rebuilds a template from the first one's Build output to check the values
 * survive.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Validation;
using PowerpointGen;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using A = DocumentFormat.OpenXml.Drawing;

namespace Weave.Tests.Publish;

public class PresentationGeneratorTests
{
    [Fact]
    public void Generate_writes_one_slide_per_instance_laid_out_by_its_type()
    {
        // The whole run is under de-DE, so values such as 20.5 and 62.5 must be read and written
        // the same way whatever the current culture's decimal separator is.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Generate(); } finally { CultureInfo.CurrentCulture = culture; }
    }

    private static void Generate()
    {
        using var folder = new TempFolder();
        // A blank 40 by 20 PNG, placed in the second slide as a base64 data URI.
        using var image = new Image<Rgba32>(40, 20);
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        var template = new PresentationTemplate();
        template.Text.Text = """
            aspect=4x3
            background=#102030
            transition=Fade,400
            font=Arial,20.5,#FFFFFF,
            [content].rows=20,80
            [content].columns=62.5,37.5
            [content].margin=2.5,0,2.5,0
            [content].[title].position=0,0
            [content].[title].font.style=bold
            [content].[].position=1,0
            [content].[].alignment=TopLeft
            [picture].background=#000000
            """;
        // In the raw interpolated string, {"{"} writes a literal brace. Text before the first
        // slide block yields no slide, as the count of two below shows.
        var slides = ContentParser.Parse($"""
            Text outside the slides.
            ::: slide
            {"{"}title=Hello & welcome{"}"}
            First line
            > Second line
            :::
            ::: slide
            {"{"}type=picture{"}"}
            {"{"}background=rgb(16, 32, 48){"}"}
            ![logo](data:image/png;base64,{Convert.ToBase64String(png.ToArray())})
            :::
            """).ToArray();
        slides[0].Notes = "Say hello";
        var path = folder.File("deck.pptx");

        new PresentationGenerator { Template = template, Slides = slides, Path = path }.Generate(null!);

        Assert.True(new PresentationValidator.CaseInsensitiveUriEqualityComparer().Equals(
            new Uri("/ppt/slides/slide1.xml", UriKind.Relative), new Uri("/PPT/Slides/slide1.xml", UriKind.Relative)));
        using var document = PresentationDocument.Open(path, false);
        Assert.Empty(new OpenXmlValidator().Validate(document, TestContext.Current.CancellationToken));
        var presentation = document.PresentationPart!;
        // 4x3 gives a 10-inch width: 10 × 914400 EMU = 9144000.
        Assert.Equal(9144000, presentation.Presentation.SlideSize!.Cx!.Value);
        var parts = presentation.Presentation.SlideIdList!.Elements<SlideId>()
            .Select(id => (SlidePart)presentation.GetPartById(id.RelationshipId!)).ToList();
        Assert.Equal(2, parts.Count);

        var first = parts[0].Slide;
        var shapes = first.CommonSlideData!.ShapeTree!.Elements<Shape>().ToList();
        Assert.Equal([["Hello & welcome"], ["First line", "Second line"]],
            shapes.Select(s => s.TextBody!.Elements<A.Paragraph>().Select(p => p.InnerText).ToArray()).ToArray());
        // The content rows are 20% and 80% of the 7.5-inch height, 6858000 EMU. With a zero top
        // margin the body shape starts at 6858000 × 0.2 = 1371600.
        Assert.Equal([0L, 1371600L], shapes.Select(s => s.ShapeProperties!.Transform2D!.Offset!.Y!.Value));
        var title = shapes[0].Descendants<A.RunProperties>().Single();
        // Font size is in hundredths of a point, so 20.5 pt becomes 2050; bold comes from the
        // title's font.style line.
        Assert.Equal((2050, true, "Arial", "FFFFFF"), (title.FontSize!.Value, title.Bold!.Value, title.GetFirstChild<A.LatinFont>()!.Typeface!.Value,
            title.GetFirstChild<A.SolidFill>()!.RgbColorModelHex!.Val!.Value));
        Assert.Equal(A.TextAnchoringTypeValues.Top, shapes[1].TextBody!.BodyProperties!.Anchor!.Value);
        Assert.Equal("102030", first.CommonSlideData.Background!.Descendants<A.RgbColorModelHex>().Single().Val!.Value);
        Assert.NotNull(first.Transition!.GetFirstChild<FadeTransition>());
        Assert.Equal("Say hello", parts[0].NotesSlidePart!.NotesSlide.InnerText);
        Assert.Null(parts[1].NotesSlidePart);

        // The slide's own rgb(16, 32, 48) wins over the picture type's #000000 and is written as
        // hex 102030.
        Assert.Equal("102030", parts[1].Slide.CommonSlideData!.Background!.Descendants<A.RgbColorModelHex>().Single().Val!.Value);
        var rebuilt = new PresentationTemplate();
        rebuilt.Text.Text = template.Build();
        Assert.Equal((20.5, new Avalonia.Thickness(2.5, 0, 2.5, 0)), (rebuilt.Font.SizePt, rebuilt.Types["content"].Margin));
        Assert.Equal([62.5, 37.5], rebuilt.Types["content"].ColPercents);

        var picture = parts[1].Slide.Descendants<Picture>().Single();
        Assert.Equal("image/png", ((ImagePart)parts[1].GetPartById(picture.BlipFill!.Blip!.Embed!)).ContentType);
        // The 40 × 20 image fills the 9144000 width, so its height is 4572000, and it sits at the
        // vertical centre: (6858000 − 4572000) / 2 = 1143000.
        Assert.Equal((9144000L, 4572000L, 1143000L), (picture.ShapeProperties!.Transform2D!.Extents!.Cx!.Value,
            picture.ShapeProperties.Transform2D.Extents.Cy!.Value, picture.ShapeProperties.Transform2D.Offset!.Y!.Value));
    }
}
