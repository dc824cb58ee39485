/*
 * Runs each publishing profile type on one markdown document, as File > Publish does, and reads
 * the output back. HTML is read as text, Word and PowerPoint packages through the Open XML SDK,
 * EPUB as a zip, plus pandoc's output and the campaign stored by the Mailchimp API server. Publish
 * writes the shared inputs and runs the profile through ProfileRunnerViewModel. The remaining
 * tests cover saving and loading profiles, culture-independent numbers, SlideRenderer's images and
 * the Gutenberg serializer.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using PowerpointGen;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Weave.Models;
using Weave.StandIn;
using Weave.Tests.Shell;
using Weave.Utils;
using Weave.ViewModels;
using P = DocumentFormat.OpenXml.Presentation;

namespace Weave.Tests.Publish;

/// <summary>Each profile type run on one small document as File > Publish runs it, its output read back.</summary>
public class PublishTests
{
    /// <summary>
    /// The presentation template used for every deck: 16:9, a content type with rows of 30% and
    /// 70%, the title in the first row and every other part in the second.
    /// </summary>
    private const string Template = "aspect=16x9\n[content].rows=30,70\n[content].[title].position=0,0\n[content].[].position=1,0\n";

    /// <summary>Writes name.md (a heading with metadata, two lines, a list, an image, a slide, a note and an alert)
    /// in the Documents folder, followed by more, runs a profile of type T on it through ProfileRunnerViewModel and
    /// returns the result and the output path without its extension.</summary>
    private static async Task<(string Result, string Output)> Publish<T>(string name, Action<T> setup, string more = "") where T : IPublishingProfile
    {
        // Each call writes pic.png, Deck.txt and the markdown again, so every test starts from the
        // same inputs. Deck is made the session's template before the document loads.
        var vm = ProgramTests.Registered();
        var docs = vm.Settings.Documents!.Path;
        using (var image = new Image<Rgba32>(40, 20, SixLabors.ImageSharp.Color.Red))
            await image.SaveAsPngAsync(Path.Combine(docs, "pic.png"));
        await System.IO.File.WriteAllTextAsync(Path.Combine(vm.Settings.Presentations!.Path, "Deck.txt"), Template);
        vm.Session!.PresentationTemplate = "Deck";
        var path = Path.Combine(docs, name + ".md");
        await System.IO.File.WriteAllTextAsync(path, """
            # Report {#top}
            Line one
            line two.

            - first item
            - second item

            ![pic]({documents}/pic.png)

            ::: slide
            {title=Slide title}
            Slide body
            :::
            ::: note
            A note
            :::
            ::: alert
            An alert
            :::
            """ + more);
        var doc = new MarkdownDocument { ViewModel = vm, File = await ProgramTests.FileIn(vm, path) };
        await ProgramTests.Run(doc.LoadAsync());

        // The profile comes fresh from PublishingProfileCache with its defaults, and setup then
        // changes only what the test needs.
        var profile = (T)PublishingProfileCache.Create(x => x.Type == typeof(T), vm)!;
        setup(profile);
        var result = "";
        // The result string comes back through the callback. The runner itself runs on the thread
        // pool via Task.Run while ProgramTests.Run waits for it.
        var runner = ProgramTests.Registered(new ProfileRunnerViewModel(profile, doc, r => result = r));
        await ProgramTests.Run(Task.Run(runner.Run));
        return (result, Path.Combine(docs, name));
    }

    /// <summary>
    /// Trims every line and joins them, so asserts do not depend on indentation or line breaks in
    /// the generated markup.
    /// </summary>
    private static string Html(string html) => string.Concat(html.Split('\n').Select(x => x.Trim()));

    [AvaloniaFact]
    public async Task Html_export_writes_the_page_with_the_theme_inlined_image_and_rendered_slide()
    {
        var (result, output) = await Publish<HtmlProfile>("page", p => (p.Properties.IncludeSlides, p.Properties.OutputFile) = (true, "{Auto}.html"));

        Assert.Equal("Successfully Created HTML File", result);
        var html = await System.IO.File.ReadAllTextAsync(output + ".html");
        Assert.Contains("<style>", html);
        Assert.Contains(">Report</h1>", html);
        // The soft line break between "Line one" and "line two." becomes a <br />.
        Assert.Contains("Line one<br />", html);
        Assert.Contains("<li>first item</li>", Html(html));
        Assert.Contains("A note", html);
        // Splitting on the data-URI prefix gives one piece more than its count, so 3 pieces means
        // two JPEG images, the picture and the rendered slide, while the slide's text is absent.
        Assert.Equal(3, html.Split("src=\"data:image/jpeg;base64,").Length);
        Assert.DoesNotContain("Slide body", html);
    }

    [AvaloniaFact]
    public async Task A_profile_script_that_does_not_compile_is_reported_and_the_export_still_runs()
    {
        var errors = new List<string>();
        // Reads the first TextBlock of each Error window and closes it, so the dialog does not
        // hold up the run.
        using (Avalonia.Controls.Control.LoadedEvent.AddClassHandler<Avalonia.Controls.Window>((w, _) =>
               {
                   if (w.Title != "Error") return;
                   errors.Add(w.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().First().Text!);
                   w.Close();
               }))
        {
            var (result, _) = await Publish<HtmlProfile>("broken", p => p.Code.Text = "not C#");
            Assert.Equal("Successfully Created HTML File", result);
        }
        // Exactly one error is reported, and its text starts with the compile message.
        Assert.StartsWith("Cannot Compile Script!", Assert.Single(errors));
    }

    [AvaloniaFact]
    public async Task The_profile_options_keep_or_drop_text_notes_alerts_and_slides()
    {
        // Text off drops the heading and the list, notes off drops the note, and no slide text
        // appears; only the alert stays.
        var (_, output) = await Publish<HtmlProfile>("options", p =>
            (p.Properties.IncludeText, p.Properties.IncludeNotes, p.Properties.IncludeAlerts) = (false, false, true));

        var html = await System.IO.File.ReadAllTextAsync(output + ".html");
        Assert.Contains("An alert", html);
        Assert.DoesNotContain("A note", html);
        Assert.DoesNotContain("Slide", html);
        Assert.DoesNotContain("Report", html);
        Assert.DoesNotContain("first item", html);
    }

    /// <summary>
    /// Texts of the body's paragraphs, leaving out those whose text is empty.
    /// </summary>
    private static string[] Paragraphs(WordprocessingDocument word) =>
        word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(p => p.InnerText).Where(x => x != "").ToArray();

    [AvaloniaFact]
    public async Task Word_from_css_writes_the_document_with_its_image_and_page_numbers()
    {
        var settings = ProgramTests.Registered().Settings;
        var docs = settings.Documents!.Path;
        await System.IO.File.WriteAllTextAsync(Path.Combine(docs, "shape.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
        // Hover.css is the current theme's CSS plus an a:hover colour. The last assert checks that
        // this colour reaches no run, so the hover rule does not style links.
        await System.IO.File.WriteAllTextAsync(Path.Combine(settings.Themes!.Path, "Hover.css"), ViewModelBase.Theme.Css.Text + "\na:hover { color: #00FF00 }");
        // The extra markdown adds a style block, raw HTML with an image inside a link, nested bold
        // and italic around a link, a heading with a link, an image in a 300px-wide div and an SVG
        // picture.
        var (result, output) = await Publish<CssWordProfile>("css", p => (p.Properties.ShowPageNumber, p.Properties.CssFile) = (true, "Hover.css"), $$"""


            <style>p { color: red }</style>

            <div>Some <b>bold</b> text<a href="https://example.com/"><img src="{{docs}}/pic.png" /></a></div>

            **Bold *both* [link](https://example.com/)**

            # Title with [a link](https://example.com/)

            <div style="width: 300px"><img src="{{docs}}/pic.png" /></div>

            ![shape]({documents}/shape.svg)
            """);

        Assert.Equal("Successfully Created Word Document", result);
        using var word = WordprocessingDocument.Open(output + ".docx", false);
        // The CSS profile puts a bullet character into each list item's text.
        Assert.Equal(["Report", "Line one\nline two.", "• first item", "• second item", "A note", "An alert", "Some bold text",
            "Bold both link", "Title with a link"], Paragraphs(word));
        var body = word.MainDocumentPart!.Document.Body!;
        var links = body.Descendants<Hyperlink>().ToArray();
        // The first hyperlink wraps only the image, so its text is empty and it holds one drawing;
        // the second keeps the surrounding bold.
        Assert.Equal(["", "link", "a link"], links.Select(h => h.InnerText));
        Assert.Single(links[0].Descendants<Drawing>());
        Assert.NotNull(links[1].Descendants<Bold>().SingleOrDefault());
        Assert.True(body.Descendants<Run>().Single(r => r.InnerText == "both").RunProperties is { Bold: not null, Italic: not null });
        Assert.Equal(3, word.MainDocumentPart.ImageParts.Count());
        var block = body.Elements<Paragraph>().Last(p => p.Descendants<Drawing>().Any());
        // 9525 EMU is one pixel at 96 dpi, so the last paragraph with a drawing holds a
        // 40-pixel-wide picture, and its line spacing must not be Exact.
        Assert.Equal(40 * 9525, block.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().Single().Cx!.Value);
        Assert.NotEqual(LineSpacingRuleValues.Exact, block.ParagraphProperties!.SpacingBetweenLines!.LineRule!.Value);
        // ShowPageNumber adds a footer whose text includes "Page".
        Assert.Contains("Page", word.MainDocumentPart.FooterParts.Single().Footer.InnerText);
        Assert.DoesNotContain(body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Color>(), c => c.Val == "00FF00");
        Assert.Empty(new OpenXmlValidator().Validate(word, TestContext.Current.CancellationToken));
    }

    [AvaloniaFact]
    public async Task Word_from_template_takes_the_template_from_the_themes_folder_and_keeps_its_page_setup()
    {
        var themes = ProgramTests.Registered().Settings.Themes!.Path;
        // Letter.docx is a landscape page, 16838 by 11906 twentieths of a point, with one
        // paragraph of its own text.
        using (var template = WordprocessingDocument.Create(Path.Combine(themes, "Letter.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            template.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Template text"))),
                new SectionProperties(new PageSize { Width = 16838, Height = 11906, Orient = PageOrientationValues.Landscape })));

        var (result, output) = await Publish<TemplateWordProfile>("template", p => p.Properties.TemplateFile = "Letter.docx");

        Assert.Equal("Successfully Created Word Document", result);
        using var word = WordprocessingDocument.Open(output + ".docx", false);
        var body = word.MainDocumentPart!.Document.Body!;
        // The template's own paragraph is not in the output, and list items carry no bullet
        // character. The last body element, the section properties, keeps the template's width.
        Assert.Equal(["Report", "Line one\nline two.", "first item", "second item", "A note", "An alert"], Paragraphs(word));
        Assert.Equal(16838u, body.Elements().Last().GetFirstChild<PageSize>()!.Width!.Value);
        Assert.Single(word.MainDocumentPart.ImageParts);
    }

    [AvaloniaFact]
    public async Task Legacy_word_in_template_mode_writes_styled_paragraphs()
    {
        // Template mode names a paragraph style on each paragraph; every style used must be
        // defined in the styles part, and the first numbering format is bullet.
        var (result, output) = await Publish<WordProfile>("legacy", p => p.Properties.Mode = WordProfileMode.Template);

        Assert.Equal("Successfully Created Word Document", result);
        using var word = WordprocessingDocument.Open(output + ".docx", false);
        // Maps each paragraph's text to its style id. Duplicate texts would throw, so the
        // paragraph texts here must be distinct.
        var styles = word.MainDocumentPart!.Document.Body!.Elements<Paragraph>()
            .ToDictionary(p => p.InnerText, p => p.ParagraphProperties?.ParagraphStyleId?.Val?.Value);
        Assert.Equal(("Heading1", "ListBullet"), (styles["Report"], styles["first item"]));
        Assert.Single(word.MainDocumentPart.ImageParts);
        var defined = word.MainDocumentPart.StyleDefinitionsPart!.Styles!.Elements<Style>().Select(s => s.StyleId!.Value);
        Assert.All(styles.Values.OfType<string>(), id => Assert.Contains(id, defined));
        Assert.Equal("bullet", word.MainDocumentPart.NumberingDefinitionsPart!.Numbering.Descendants<NumberingFormat>().First().Val!.ToString());
        Assert.Empty(new OpenXmlValidator().Validate(word, TestContext.Current.CancellationToken));
    }

    [AvaloniaFact]
    public async Task Pandoc_converts_the_document_with_the_pandoc_program()
    {
        // Needs a pandoc program at /usr/bin/pandoc; --standalone writes a whole HTML page from
        // the document.
        var (result, output) = await Publish<PandocProfile>("pandoc", p =>
            (p.Properties.CommandLine, p.Properties.OutputFile, p.Properties.Parameters) = ("/usr/bin/pandoc", "{auto}.html", "--standalone"));

        Assert.Equal("Process Completed Successfully", result);
        var html = Html(await System.IO.File.ReadAllTextAsync(output + ".html"));
        Assert.Contains(">Report</h1>", html);
        Assert.Contains("Line one<br />line two.", html);
        Assert.Contains("<li>first item", html);
        Assert.Contains("src=\"data:image/jpeg;base64,", html);

        // A fresh GUID is written into the second document, and the unknown input format makes
        // pandoc fail. After the failure, no .md file in the temp folder may contain the marker.
        var marker = Guid.NewGuid().ToString();
        var (failed, _) = await Publish<PandocProfile>("pandoc", p =>
            (p.Properties.CommandLine, p.Properties.OutputFile, p.Properties.Parameters) = ("/usr/bin/pandoc", "{auto}.html", "--from=nosuchformat"), marker);
        Assert.Contains("Process exited with code", failed);
        Assert.DoesNotContain(Directory.EnumerateFiles(Path.GetTempPath(), "*.md"), f => System.IO.File.ReadAllText(f).Contains(marker));
    }

    [AvaloniaFact]
    public async Task Epub_export_builds_a_book_with_the_image_and_the_rendered_slide()
    {
        // The name contains an ampersand, which must appear escaped as &amp; in the package file's
        // title.
        var (result, output) = await Publish<EpubProfile>("Fish & Chips", p => (p.Properties.IncludeSlides, p.Properties.Author) = (true, "Ann Author"));

        Assert.Equal("Successfully Created Epub file", result);
        using var zip = ZipFile.OpenRead(output + ".epub");
        // The first zip entry holds the EPUB media type as its content.
        Assert.Equal("application/epub+zip", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
        var chapter = zip.Entries.Where(e => e.Name.EndsWith(".xhtml")).Select(e => new StreamReader(e.Open()).ReadToEnd())
            .Single(x => x.Contains("first item"));
        Assert.Contains("Report</h1>", chapter);
        // There are two JPEG entries, the picture and the rendered slide. The one 40 pixels wide
        // is the picture, and the manifest and the chapter refer to it by the same entry name.
        Assert.Equal(2, zip.Entries.Count(e => e.Name.EndsWith(".jpg")));
        var package = new StreamReader(zip.Entries.Single(e => e.Name.EndsWith(".opf")).Open()).ReadToEnd();
        Assert.Contains("Ann Author", package);
        Assert.Contains(">Fish &amp; Chips</", package);
        var pic = Assert.Single(zip.Entries, e => e.Name.EndsWith(".jpg") && Image.Load(e.Open()).Width == 40);
        Assert.Contains($"href=\"{pic.Name}\"", package);
        Assert.Contains($"src=\"{pic.Name}\"", chapter);
    }

    [AvaloniaFact]
    public async Task Mailchimp_creates_and_sends_the_campaign_at_the_stand_in()
    {
        // The base address ends in /3.0/, so the relative paths below resolve under the API
        // version. Basic auth sends any user name with the API key.
        var b = await AI.StandIn.UrlAsync() + "/3.0/";
        using var http = new HttpClient { BaseAddress = new Uri(b) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.ASCII.GetBytes("any:" + StandInServer.MailchimpApiKey)));
        // Creates the Readers audience and its Friends segment before publishing, since the
        // profile looks them up by name.
        var list = (await (await http.PostAsJsonAsync("lists", new { name = "Readers" })).Content.ReadFromJsonAsync<JsonObject>())!;
        await http.PostAsJsonAsync($"lists/{list["id"]}/segments", new { name = "Friends" });
        // Points the program's Mailchimp API URL at the same server.
        ProgramTests.Registered().Settings.MailchimpApiUrl = b;

        var (result, _) = await Publish<MailchimpProfile>("mail", p => (p.Properties.ApiKey, p.Properties.Audience, p.Properties.Segment,
            p.Properties.Subject) = (StandInServer.MailchimpApiKey, "Readers", "Friends", "News"));

        Assert.Equal("Successfully sent to Mailchimp", result);
        // Finds the campaign by its subject line and checks that it was sent.
        var campaign = (await http.GetFromJsonAsync<JsonObject>("campaigns"))!["campaigns"]!.AsArray()
            .Single(c => c!["settings"]!["subject_line"]!.ToString() == "News")!;
        Assert.Equal("sent", campaign["status"]!.ToString());
        var html = (await http.GetFromJsonAsync<JsonObject>($"campaigns/{campaign["id"]}/content"))!["html"]!.ToString();
        Assert.Contains(">Report</h1>", html);
        Assert.Contains("<li>first item</li>", Html(html));
        Assert.Contains("src=\"data:image/jpeg;base64,", html);
        // Unlike the HTML export, the campaign's markup has no <br> for the soft line break and no
        // slide text.
        Assert.DoesNotContain("<br", html);
        Assert.DoesNotContain("Slide body", html);
        // An audience name the server does not know ends the run with this message.
        var (unknown, _) = await Publish<MailchimpProfile>("mail", p => (p.Properties.ApiKey, p.Properties.Audience) = (StandInServer.MailchimpApiKey, "Nobody"));
        Assert.Equal("Unknown List: Nobody", unknown);
    }

    [AvaloniaFact]
    public async Task PowerPoint_export_with_the_default_options_writes_the_slides()
    {
        // The document's one slide block becomes the deck's only slide, with its title shape first
        // and its body second.
        var (result, output) = await Publish<PresentationProfile>("deck", _ => { });

        Assert.Equal("Created Powerpoint Successfully", result);
        using var deck = PresentationDocument.Open(output + ".pptx", false);
        var slide = Assert.Single(deck.PresentationPart!.SlideParts).Slide;
        Assert.Equal(["Slide title", "Slide body"], slide.Descendants<P.Shape>().Select(s => s.TextBody!.InnerText));
    }

    [AvaloniaFact]
    public async Task A_profile_saved_and_loaded_keeps_its_properties()
    {
        var vm = ProgramTests.Registered();
        foreach (var entry in PublishingProfileCache.Cache)
        {
            var profile = PublishingProfileCache.Create(x => x == entry, vm)!;
            var properties = profile.Properties;
            // Changes every writable property to a different value where it can: bools flip,
            // strings gain "!", decimals gain 1.5 and enums take the last other value; any other
            // type is kept.
            foreach (var p in properties.GetType().GetProperties().Where(p => p.CanWrite))
                p.SetValue(properties, p.GetValue(properties) switch
                {
                    bool x => !x, string x => x + "!", decimal x => x + 1.5m,
                    Enum x => Enum.GetValues(x.GetType()).Cast<object>().Last(y => !y.Equals(x)), var x => x,
                });
            profile.Code.Text = "public class Module { }";
            profile.File = await ProgramTests.FileIn(vm, Path.Combine(vm.Settings.Profiles!.Path, "saved" + entry.Extension));
            await ProgramTests.Run(profile.SaveAsync());

            // The loader is created from the saved file's extension, so the extension alone must
            // pick the right profile type.
            var loaded = PublishingProfileCache.Create(x => x.Extension == Path.GetExtension(profile.File.Name), vm)!;
            loaded.File = profile.File;
            await ProgramTests.Run(loaded.LoadAsync());
            Assert.Equal(profile.Code.Text, loaded.Code.Text);
            foreach (var p in properties.GetType().GetProperties())
                Assert.Equal(p.GetValue(properties), p.GetValue(loaded.Properties));
        }

        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, an empty dictionary leaves the CSS profile's default top margin of 1.27,
        // and "3.25" is read as 3.25 and written back as "3.25", not with a comma.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var (css, word) = (new CssWordProfileProperties(), new WordProfileProperties());
            css.Deserialize([]);
            word.Deserialize(new() { ["TopMargin"] = "3.25" });
            var saved = new Dictionary<string, string>();
            word.Serialize(saved);
            Assert.Equal((1.27m, 3.25m, "3.25"), (css.TopMargin, word.TopMargin, saved["TopMargin"]));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [AvaloniaFact]
    public async Task SlideRenderer_draws_each_part_of_a_slide_and_a_video_as_a_dark_box()
    {
        var template = new PresentationTemplate();
        template.Text.Text = Template + "font=DejaVu Sans,,,\n[content].[title].font.style=bold\n[content].[].alignment=TopLeft\n";
        // At 320 pixels wide, the 16x9 aspect gives 180 pixels of height, and the 30% title row
        // ends at 54.
        var renderer = new SlideRenderer(ProgramTests.Registered(), template, 320);

        // The video link is drawn as a box and "---" splits the slide into two parts, so two
        // images come back.
        var uris = await ProgramTests.Run(renderer.RenderToDataUri("::: slide\n{title=Clip}\n[the clip](clip.mp4)\n---\nSecond part\n:::"));

        Assert.Equal(2, uris.Length);
        var images = uris.Select(u => Image.Load<Rgba32>(Convert.FromBase64String(u.Split(',')[1]))).ToArray();
        Assert.All(images, i => Assert.Equal((320, 180), (i.Width, i.Height)));
        // Shrinks the band from y 70 to 170, inside the body row, to one pixel: it is dark under
        // the video box in the first image and light behind the text of the second.
        var body = images.Select(i => i.Clone(c => c.Crop(new Rectangle(0, 70, 320, 100)).Resize(1, 1))[0, 0].R).ToArray();
        Assert.True(body[0] < 80 && body[1] > 180, string.Join(",", body));
        // Ink is every pixel whose red value is below 128, leaving out a 2-pixel border.
        static (int X, int Y)[] Ink(Image<Rgba32> i) =>
            [.. from y in Enumerable.Range(2, i.Height - 4) from x in Enumerable.Range(2, i.Width - 4) where i[x, y].R < 128 select (x, y)];
        // TopLeft alignment puts the second part's text within 20 pixels of the left edge.
        Assert.InRange(Ink(images[1]).Min(p => p.X), 0, 20);

        var title = await ProgramTests.Run(renderer.RenderToDataUri("::: slide\n{title=Welcome to this rather long bold heading of the talk}\n:::"));
        var rows = Ink(Image.Load<Rgba32>(Convert.FromBase64String(title[0].Split(',')[1]))).Select(p => p.Y).ToArray();
        // The long bold title's ink must stay between y 3 and 54, inside the title row.
        Assert.True(rows.Min() > 3 && rows.Max() < 54, $"{rows.Min()}..{rows.Max()}");
        // Two hundred words cannot fit a 100 by 20 box at 12 pt, and the fitted size comes back as
        // 6.
        Assert.Equal(6f, FontUtils.FitTextToImage(100, 20, new FontSpec { SizePt = 12 }, string.Join(" ", Enumerable.Repeat("word", 200)), new Avalonia.Thickness(0)));
    }

    [Fact]
    public void Gutenberg_markup_keeps_code_and_quotes_inside_list_items_and_blockquotes()
    {
        // Fenced code inside a list item, and a list and a nested quote inside a blockquote, must
        // survive serialization.
        var markup = GutenbergSerializer.Serialize(GutenbergPipeline.Render(
            "- item\n\n  ```\n  listed\n  ```\n\n> quoted\n>\n> - point\n> > inner\n").Blocks);

        Assert.Contains("<code>listed", markup);
        Assert.Contains("<li>point</li>", markup);
        Assert.Contains("inner", markup);

        // The image's src attribute keeps the raw ampersand, while the inner HTML escapes it as
        // &amp;.
        var image = GutenbergPipeline.Render("![pic](https://example.com/a.png?w=1&h=2)\n").Blocks.Single();
        Assert.Equal("https://example.com/a.png?w=1&h=2", JsonSerializer.SerializeToNode(image.Attrs)!["src"]!.ToString());
        Assert.Contains("src=\"https://example.com/a.png?w=1&amp;h=2\"", image.InnerHtml);
    }
}
