/*
 * Checks BindableText.Set. With no editor attached, each argument form edits the model directly.
 * With a subscriber on EditorRequestRaised, the same calls leave the text alone and raise requests
 * instead.
 */
using Weave.Controls;
using Weave.Models;

namespace Weave.Tests.Editor;

public class BindableTextTests
{
    [Fact]
    public void Set_without_an_editor_applies_each_call_form_to_the_model()
    {
        var doc = new BindableText { Text = "Hello world" };

        doc.Set(caret: 5);
        // The fourth positional argument is text, inserted at caret 5, and the caret moves to 6,
        // after the comma.
        doc.Set(null, null, null, ",");
        Assert.Equal(("Hello, world", 6), (doc.Text, doc.Caret));

        doc.Set(selection: new BindableSelection(7, 12));
        Assert.Equal("world", doc.SelectedText);
        doc.Set(text: "**world**");
        Assert.Equal("Hello, **world**", doc.Text);

        doc.Set(start: 0, end: 5, text: "Goodbye");
        Assert.Equal("Goodbye, **world**", doc.Text);

        // The whole text is replaced by "New" and the caret ends at 3, after it, not at the 0
        // passed.
        doc.Set(text: "New", caret: 0, selection: new BindableSelection(0, doc.Text.Length));
        Assert.Equal(("New", 3), (doc.Text, doc.Caret));
    }

    [Fact]
    public void Set_with_an_editor_bound_raises_the_request_instead()
    {
        var doc = new BindableText { Text = "Hello world" };
        var requests = new List<BindableText.EditorRequestArgs>();
        doc.EditorRequestRaised += (_, e) => requests.Add(e);

        doc.Set(null, null, null, "x");
        doc.Set(start: 2, end: 4, text: "y");
        doc.Set(caret: 3);

        // The text is unchanged because each call became a request.
        Assert.Equal("Hello world", doc.Text);
        Assert.Equal("x", requests[0].SelectedText);
        Assert.Equal((new BindableSelection(2, 4), "y"), (requests[1].Selection, requests[1].SelectedText));
        Assert.Equal(3, requests[2].Caret);
        Assert.Null(requests[2].SelectedText);
    }
}
