using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.Models;

namespace Weave.Tests.Editor;

public class BindableTextEditorTests
{
    private static (Window, TextEditor) Show(BindableTextEditor editor)
    {
        var window = new Window { Content = editor, Width = 600, Height = 400 };
        window.Show();
        var textEditor = editor.FindControl<TextEditor>("PART_Editor")!;
        textEditor.TextArea.Focus();
        return (window, textEditor);
    }

    private static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    [AvaloniaFact]
    public void Typing_reaches_the_model_and_a_model_side_Set_reaches_the_editor()
    {
        var doc = new BindableText { Text = "See [intro](#intro)." };
        var (window, textEditor) = Show(new BindableTextEditor { Document = doc });
        Assert.Equal(6, textEditor.Text.Length);

        textEditor.CaretOffset = textEditor.Text.Length;
        window.KeyTextInput(" Done");

        WaitFor(() => doc.Text == "See [intro](#intro). Done");
        Assert.Equal(doc.Text.Length, doc.Caret);

        doc.Set(selection: new BindableSelection(0, 3), text: "Read");
        Assert.Equal("Read [intro](#intro). Done", doc.Text);
        Assert.StartsWith("Read ", textEditor.Text);
        Assert.Equal(12, textEditor.Text.Length);
    }

    [AvaloniaFact]
    public void Clicking_a_chip_runs_its_handler_and_writes_the_edited_link_back()
    {
        var doc = new BindableText { Text = "See [intro](#intro)." };
        var editor = new BindableTextEditor { Document = doc };
        editor.LinkHandlers.Add(new AnchorTokenLinkHandler
        {
            Background = Brushes.LightGreen,
            Click = new AsyncRelayCommand<LinkClickArguments<AnchorLink>>(args =>
            {
                args!.Link.Label = "Start";
                args.Result = true;
                return Task.CompletedTask;
            })
        });
        var (window, _) = Show(editor);
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        var chip = editor.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "intro");
        var centre = chip.TranslatePoint(new Point(chip.Bounds.Width / 2, chip.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        WaitFor(() => doc.Text == "See [Start](#intro).");
    }

    [AvaloniaFact]
    public void Csharp_code_is_not_turned_into_chips()
    {
        var doc = new BindableText { Text = "var last = items[^1];" };
        var (window, textEditor) = Show(new BindableTextEditor { Grammar = ".cs", Document = doc });

        window.KeyTextInput(" ");

        WaitFor(() => doc.Text == " var last = items[^1];");
        Assert.Equal(doc.Text, textEditor.Text);
    }
}
