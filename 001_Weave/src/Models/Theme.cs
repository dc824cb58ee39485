/*
 * A document type whose whole content is one CSS stylesheet held in a BindableText, saved and
 * loaded through it with IsChanged cleared afterwards. A new theme starts from DefaultCss, which
 * styles the page, headings, paragraphs, quotes, tables and the note, alert and slide boxes.
 */
using System.IO;
using System.Threading.Tasks;

namespace Weave.Models;

public class Theme : BaseDocument {

	/// <summary>
	/// DefaultCss is declared below, but as a static readonly field it is set during type
	/// initialization, before any instance initializer runs.
	/// </summary>
	public BindableText Css { get; } = new() { Text = DefaultCss };
	
	protected override async Task DoSaveAsync(StreamWriter writer) {
		await Css.SaveAsync(writer);
		// Cleared after the write so the theme reads as unmodified once saved; loading does the
		// same after reading.
		IsChanged = false;
	}

	protected override async Task DoLoadAsync(StreamReader reader) {
		await Css.LoadAsync(reader);
		IsChanged = false;
	}

	/// <summary>
	/// In this raw string literal, the closing quotes' indentation is stripped from every line.
	/// Heading sizes step 20, 18, 16 and 14px; h5 sets none and inherits 12px from html,body, and
	/// h6 is italic with no weight set. The p rule's 1.50 line-height is reset to 1.00 with zero
	/// margin only for paragraphs that are direct children of the note, alert and slide divs.
	/// </summary>
	private static readonly string DefaultCss = """
	html,body {
	    background-color: rgba(255,255,255,0.00);
	    border-color: rgba(255,255,255,0.00);
	    border-left: solid 0px;
	    border-top: solid 0px;
	    border-right: solid 0px;
	    border-bottom: solid 0px;
	    color: rgba(0,0,0,1.00);
	    font-family: system-ui;
	    font-size: 12.00px;
	    font-style: Normal;
	    font-weight: Normal;
	    margin: 0px 0px 10px 0px;
	    padding: 0px 0px 0px 0px;
	    line-height: 1.00;
	}
	h1 {
	    background-color: rgba(192,192,192,1.00);
	    font-size: 20.00px;
	    font-weight: Bold;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	h2 {
	    background-color: rgba(192,192,192,1.00);
	    font-size: 18.00px;
	    font-weight: Bold;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	h3 {
	    background-color: rgba(192,192,192,1.00);
	    font-size: 16.00px;
	    font-weight: Bold;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	h4 {
	    background-color: rgba(192,192,192,1.00);
	    font-size: 14.00px;
	    font-weight: Bold;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	h5 {
	    background-color: rgba(192,192,192,1.00);
	    font-weight: Bold;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	h6 {
	    background-color: rgba(192,192,192,1.00);
	    font-style: Italic;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	p {
	    line-height: 1.50;
	}
	blockquote {
	    border-color: rgba(192,192,192,1.00);
	    border-left: solid 2px;
	    border-top: solid 0px;
	    border-right: solid 0px;
	    border-bottom: solid 0px;
	    padding: 0px 0px 0px 5px;
	}
	table {
	    border-collapse: collapse;
	    margin: 5px 0px 10px 0px;
	}
	th, td {
	    border-color: rgba(160,160,160,1.00);
	    border-left: solid 1px;
	    border-top: solid 1px;
	    border-right: solid 1px;
	    border-bottom: solid 1px;
	    padding: 3px 6px 3px 6px;
	    vertical-align: top;
	}
	th {
	    background-color: rgba(224,224,224,1.00);
	    font-weight: Bold;
	    text-align: left;
	}
	div.note {
	    background-color: rgba(173,216,230,0.50);
	    border-color: rgba(100,149,237,1.00);
	    border-left: solid 1px;
	    border-top: solid 1px;
	    border-right: solid 1px;
	    border-bottom: solid 1px;
	    margin: 0px 0px 5px 0px;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	div.note > p {
	    margin: 0px 0px 0px 0px;
	    line-height: 1.00;
	}
	div.alert {
	    background-color: rgba(255,160,122,0.50);
	    border-color: rgba(255,69,0,1.00);
	    border-left: solid 1px;
	    border-top: solid 1px;
	    border-right: solid 1px;
	    border-bottom: solid 1px;
	    margin: 0px 0px 5px 0px;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	div.alert > p {
	    margin: 0px 0px 0px 0px;
	    line-height: 1.00;
	}
	div.slide {
	    background-color: rgba(143,188,143,0.50);
	    border-color: rgba(34,139,34,1.00);
	    border-left: solid 1px;
	    border-top: solid 1px;
	    border-right: solid 1px;
	    border-bottom: solid 1px;
	    margin: 0px 0px 5px 0px;
	    padding: 5px 5px 5px 5px;
	    corner-radius: 5px 5px 5px 5px;
	}
	div.slide > p {
	    margin: 0px 0px 0px 0px;
	    line-height: 1.00;
	}
	""";
}
