// Stand-in for EpubCore's fluent EpubBookBuilder (the package is not served): collects the title, authors, cover,
// images and chapters and writes them as an EPUB 3 book, a zip archive over System.IO.Compression holding the
// mimetype, META-INF/container.xml, the package document, the navigation document and the files themselves.
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace EpubCore.Fluent;

public sealed class EpubBookBuilder
{
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf", Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml", Ops = "http://www.idpf.org/2007/ops";

    private string _identifier = Guid.NewGuid().ToString();
    private string _title = "";
    private readonly List<string> _authors = [];
    private readonly List<(string Name, byte[] Data, bool Cover)> _files = [];
    private readonly List<(string Title, string Name)> _chapters = [];

    public static EpubBookBuilder Create() => new();

    public EpubBookBuilder WithUniqueIdentifier(string identifier)
    {
        _identifier = identifier;
        return this;
    }

    public EpubBookBuilder WithTitle(string title)
    {
        _title = title;
        return this;
    }

    public EpubBookBuilder AddAuthor(string author)
    {
        _authors.Add(author);
        return this;
    }

    public EpubBookBuilder AddBookCover(string name, byte[] data)
    {
        _files.Add((name, data, true));
        return this;
    }

    public EpubBookBuilder AddJpg(string name, byte[] data)
    {
        _files.Add((name, data, false));
        return this;
    }

    public EpubBookBuilder AddChapter(string title, string xhtml)
    {
        var name = $"chapter{_chapters.Count + 1}.xhtml";
        _chapters.Add((title, name));
        _files.Add((name, Encoding.UTF8.GetBytes(xhtml), false));
        return this;
    }

    public void Build(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        Write(zip, "mimetype", "application/epub+zip"u8.ToArray(), CompressionLevel.NoCompression);
        Write(zip, "META-INF/container.xml", new XDocument(new XElement(
            XName.Get("container", "urn:oasis:names:tc:opendocument:xmlns:container"), new XAttribute("version", "1.0"),
            new XElement(XName.Get("rootfiles", "urn:oasis:names:tc:opendocument:xmlns:container"),
                new XElement(XName.Get("rootfile", "urn:oasis:names:tc:opendocument:xmlns:container"),
                    new XAttribute("full-path", "OEBPS/content.opf"), new XAttribute("media-type", "application/oebps-package+xml"))))));

        string Id(int index) => "item" + (index + 1);
        var coverIndex = _files.FindLastIndex(f => f.Cover);
        Write(zip, "OEBPS/content.opf", new XDocument(new XElement(Opf + "package",
            new XAttribute("version", "3.0"), new XAttribute("unique-identifier", "uid"),
            new XElement(Opf + "metadata", new XAttribute(XNamespace.Xmlns + "dc", Dc),
                new XElement(Dc + "identifier", new XAttribute("id", "uid"), _identifier),
                new XElement(Dc + "title", _title),
                new XElement(Dc + "language", "en"),
                _authors.Select(a => new XElement(Dc + "creator", a)),
                new XElement(Opf + "meta", new XAttribute("property", "dcterms:modified"), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                coverIndex < 0 ? null : new XElement(Opf + "meta", new XAttribute("name", "cover"), new XAttribute("content", Id(coverIndex)))),
            new XElement(Opf + "manifest",
                new XElement(Opf + "item", new XAttribute("id", "nav"), new XAttribute("href", "nav.xhtml"),
                    new XAttribute("media-type", "application/xhtml+xml"), new XAttribute("properties", "nav")),
                _files.Select((f, i) => new XElement(Opf + "item", new XAttribute("id", Id(i)),
                    new XAttribute("href", Uri.EscapeDataString(f.Name)), new XAttribute("media-type", MediaType(f.Name)),
                    i == coverIndex ? new XAttribute("properties", "cover-image") : null))),
            new XElement(Opf + "spine",
                _chapters.Select(c => new XElement(Opf + "itemref", new XAttribute("idref", Id(_files.FindIndex(f => f.Name == c.Name)))))))));

        Write(zip, "OEBPS/nav.xhtml", new XDocument(new XElement(Xhtml + "html", new XAttribute(XNamespace.Xmlns + "epub", Ops),
            new XElement(Xhtml + "head", new XElement(Xhtml + "title", _title)),
            new XElement(Xhtml + "body", new XElement(Xhtml + "nav", new XAttribute(Ops + "type", "toc"),
                new XElement(Xhtml + "h1", _title),
                new XElement(Xhtml + "ol", _chapters.Select(c =>
                    new XElement(Xhtml + "li", new XElement(Xhtml + "a", new XAttribute("href", c.Name), c.Title)))))))));

        foreach (var (name, data, _) in _files)
            Write(zip, "OEBPS/" + name, data, CompressionLevel.Optimal);
    }

    private static void Write(ZipArchive zip, string name, byte[] data, CompressionLevel level)
    {
        using var entry = zip.CreateEntry(name, level).Open();
        entry.Write(data);
    }

    private static void Write(ZipArchive zip, string name, XDocument document)
    {
        using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        document.Save(entry);
    }

    private static string MediaType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".xhtml" => "application/xhtml+xml",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        _ => "image/jpeg",
    };
}
