/*
 * Renders link tokens in an AvaloniaEdit text view as clickable inline chips and routes their
 * clicks and hover previews to bindable commands. A LinkTokenHandler attaches to a
 * BindableTextEditor, builds a LinkTokenGenerator from its current brushes and icon, and registers
 * it with the editor's TextView; later property changes are pushed on to that generator. The
 * generator asks the editor's LinkTokenStore which characters are tokens and which Link sits at an
 * offset, and draws a bordered control in place of each such character. Clicks and tooltip
 * openings on that control build argument objects carrying the link, offset and token character,
 * which the handler passes to its commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Metadata;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.Input;
using Weave.Utils;

namespace Weave.Controls;

/// <summary>
/// Passed to the click callback. A command sets Result to true to make the owning editor refresh
/// token metadata afterwards. An Offset of -1 means no document offset was set.
/// </summary>
public class LinkClickArguments<T> : ILinkArguments
{
    public T Link { get; init; }
    public bool Result { get; set; }
    public char Token { get; set; }
    public int Offset { get; set; } = -1;
}

/// <summary>
/// Passed to the preview callback. The callback fills Preview with tooltip content; leaving it null
/// cancels the tooltip.
/// </summary>
public class LinkPreviewArguments<T> : ILinkArguments
{
    public T Link { get; init; }
    public object Preview { get; set; }
    public char Token { get; set; }
    public int Offset { get; set; } = -1;
}

public abstract class Link
{
    private Match _match;
    public Match Match
    {
        get => _match;
        // Setting Match in an object initializer runs Init at once, so a subclass parses its
        // fields from the match during construction.
        init
        {
            _match = value;
            Init(_match);
        }
    }

    public abstract string Display();
    public abstract string AsMarkdown();
    public abstract Link Init(Match match);

    private (string Text, string Markdown)? _source;

    /// <summary>Remembers the Markdown the link was read from, so that an unchanged link writes it back as it was.</summary>
    public Link From(Match match)
    {
        // Stores the matched text together with the Markdown produced from the freshly parsed
        // state. ToMarkdown compares against that Markdown to detect whether the link was edited
        // since.
        _source = (match.Value, AsMarkdown());
        return this;
    }

    /// <summary>The link's Markdown: the text it was read from while the link is unchanged.</summary>
    public string ToMarkdown()
    {
        var markdown = AsMarkdown();
        // For example, if the matched text had extra spaces and AsMarkdown normalises them, the
        // spaced original comes back while AsMarkdown is unchanged. After an edit, or if From was
        // never called, the regenerated Markdown is returned.
        return _source is { } source && source.Markdown == markdown ? source.Text : markdown;
    }
}

public class LinkTokenGenerator<T> : VisualLineElementGenerator 
    where T : Link, new()
{
    public Regex Regex { get; init; }
    public IBrush Background { get; set; } = Brushes.DimGray;
    public IBrush Foreground { get; set; } = Brushes.WhiteSmoke;
    public Func<LinkClickArguments<T>, Task> Click { get; init; }
    public Func<LinkPreviewArguments<T>, Task> Preview { get; init; }
    
    /// <summary>
    /// Invoked on every layout pass rather than cached, so the generator follows whatever store the
    /// editor currently holds. A null store makes the generator produce nothing.
    /// </summary>
    public Func<LinkTokenStore> GetStore { get; init; } = () => null;
    
    
    private Match FindMatch(int startOffset)
    {
        var currentLine = CurrentContext.VisualLine.LastDocumentLine;
        var document = CurrentContext.Document;
        var lineEndOffset = currentLine.EndOffset;
        
        if (startOffset >= lineEndOffset) return null;
        
        var lineText = document.GetText(startOffset, lineEndOffset - startOffset);
            
        //search for links in the line
        var match = Regex.Match(lineText);
        if (!match.Success) return null;
        return match;
    }

    /// <summary>
    /// Scans the rest of the current line one character at a time and returns the first character
    /// the store treats as a token. AvaloniaEdit then calls ConstructElement at that offset. A
    /// result of -1 means this line has no token from startOffset on.
    /// </summary>
    public override int GetFirstInterestedOffset(int startOffset)
    {
        var document = CurrentContext.Document;
        var currentLine = CurrentContext.VisualLine.LastDocumentLine;
        
        var lineEndOffset = currentLine.EndOffset;
        
        if (startOffset >= lineEndOffset) return -1;
        
        LinkTokenStore store = GetStore.Invoke();
        if(store == null) return -1;
        
        for (int i = startOffset; i < lineEndOffset; i++)
        {
            var c = document.GetCharAt(i);
            if (store.IsTokenChar(c)) return i;
        }
        

        return -1;
    }

    public string Svg { get; set; }

    /// <summary>
    /// Returning null at any check leaves the character to other generators or plain text. For
    /// example, a token whose stored link is another Link type is left for the generator of that
    /// type.
    /// </summary>
    public override VisualLineElement ConstructElement(int offset)
    {
        var document = CurrentContext.Document;
        if (offset < 0 || offset >= document.TextLength) return null;
        
        LinkTokenStore store = GetStore.Invoke();
        if(store == null) return null;
        
        var c = document.GetCharAt(offset);
        if (!store.IsTokenChar(c)) return null;
        
        if (!store.TryGetLinkAtOffset(offset, out var link)) return null;
     
        if(link is not T typed) return null;
        
        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal
        };
        
        if (Svg != null)
        {
            // The SVG resource is loaded and rasterised to a 12×12 bitmap for each element built.
            var svg = SvgUtils.LoadSvgFromResource(Svg);
            var image = new Image
            {
                Source = ImageUtils.RenderToBitmap(svg, 12, 12),
                Width = 12,
                Height = 12,
                Stretch = Avalonia.Media.Stretch.Uniform,
                Margin = new Avalonia.Thickness(0, 2, 4, 2)
            };
            panel.Children.Add(image);
        }

        var textBlock = new TextBlock
        {
            Text = typed.Display(),
            Foreground = Foreground,
            VerticalAlignment  = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12
        };
        panel.Children.Add(textBlock);
        
        // use a border to look like link
        var linkControl = new Border
        {
            Background = Background,
            BorderBrush = Foreground,
            BorderThickness = new Avalonia.Thickness(0.75),
            CornerRadius = new Avalonia.CornerRadius(3),
            Padding = new Avalonia.Thickness(3, 0),
            Margin = new Avalonia.Thickness(1,0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = panel
        };

        // The tooltip is set on the inner panel and starts empty; its content is fetched only when
        // it is about to open.
        var tip = new ToolTip();
        ToolTip.SetTip(linkControl.Child, tip);
        ToolTip.SetPlacement(linkControl.Child, PlacementMode.Pointer);
        ToolTip.SetShowDelay(linkControl.Child, 250);
        ToolTip.AddToolTipOpeningHandler(linkControl.Child, async (sender, e) => {
            
            if(sender is not Control ctrl) return;
   
            if(Preview == null) return;
            var args = new LinkPreviewArguments<T>
            {
                Link = typed,
                Offset = offset,
                Token = c,
            };
            await Preview.Invoke(args);
            
            // Reads the tooltip back from the control so the content goes into the instance
            // actually shown. With no preview, opening is cancelled rather than showing an empty
            // tip.
            if(args.Preview != null && ToolTip.GetTip(ctrl) is ToolTip tt)
                tt.Content = args.Preview;
            else
                e.Cancel = true;
       
            
        });
        
        linkControl.PointerPressed += async (_, e) => {
            var prop = e.GetCurrentPoint(linkControl).Properties;
            
            // Marked handled before the button check, so no press on the chip reaches the editor;
            // a right click, for example, does not move the caret.
            e.Handled = true;
            //only open on left click
            if (!prop.IsLeftButtonPressed)
                return;
            if (Click != null)
            {
                var args = new LinkClickArguments<T>()
                {
                    Link = typed,
                    Offset = offset,
                    Token = c
                };
                
                await Click.Invoke(args);
            }

        };
        

        // Length 1: the control replaces exactly the single token character, so each link takes
        // one character of document text.
        return new InlineObjectElement(1, linkControl);
    }
}

public abstract class LinkTokenHandler<T, THandler, TGenerator, TClick, TPreview> : AvaloniaObject, ILinkHandler, ITokeniser
    where T : Link, new()
    where THandler: LinkTokenHandler<T, THandler, TGenerator, TClick, TPreview>, new() 
    where TGenerator: LinkTokenGenerator<T>, new()
    where TClick: LinkClickArguments<T>, new()
    where TPreview: LinkPreviewArguments<T>, new()
{
    public abstract Regex Regex { get; }

    /// <summary>
    /// Builds a new T and returns whatever its Init returns for the match.
    /// </summary>
    public Func<Match, Link> CreateLink => (m) => new T().Init(m);
    
    public static readonly StyledProperty<IAsyncRelayCommand<TClick>> ClickProperty =
        AvaloniaProperty.Register<THandler, IAsyncRelayCommand<TClick>>(nameof(Click));
    public IAsyncRelayCommand<TClick> Click
    {
        get => GetValue(ClickProperty);
        set => SetValue(ClickProperty, value);
    }
    
    public static readonly StyledProperty<IAsyncRelayCommand<TPreview>> PreviewProperty =
        AvaloniaProperty.Register<THandler, IAsyncRelayCommand<TPreview>>(nameof(Preview));
    public IAsyncRelayCommand<TPreview> Preview
    {
        get => GetValue(PreviewProperty);
        set => SetValue(PreviewProperty, value);
    }
    
    /// <summary>
    /// The coerce callbacks act as change hooks. Each forwards the new value to the generator when
    /// one is attached and returns the value unchanged.
    /// </summary>
    public static readonly StyledProperty<IBrush> BackgroundProperty = AvaloniaProperty.Register<THandler, IBrush>(nameof(Background),
        coerce: BackgroundChanged!);
    public static readonly StyledProperty<IBrush> ForegroundProperty = AvaloniaProperty.Register<THandler, IBrush>(nameof(Foreground),
        coerce: ForegroundChanged!);
    
    private static IBrush BackgroundChanged(AvaloniaObject sender, IBrush value)
    {
        if(sender is LinkTokenHandler<T, THandler, TGenerator, TClick, TPreview> lth && lth._generator != null)
            lth._generator.Background = value;
        return value;
    }
    public IBrush Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    
    private static IBrush ForegroundChanged(AvaloniaObject sender, IBrush value)
    {
        if(sender is LinkTokenHandler<T, THandler, TGenerator, TClick, TPreview> lth && lth._generator != null)
            lth._generator.Foreground = value;
        return value;
    }
    public IBrush Foreground
    {
        get => GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }
    
    public static readonly StyledProperty<string> SvgProperty = AvaloniaProperty.Register<THandler, string>(nameof(Svg),
        coerce: SvgChanged!);
    private static string SvgChanged(AvaloniaObject sender, string value)
    {
        if(sender is LinkTokenHandler<T, THandler, TGenerator, TClick, TPreview> lth && lth._generator != null)
            lth._generator.Svg = value;
        return value;
    }
    public string Svg
    {
        get => GetValue(SvgProperty);
        set => SetValue(SvgProperty, value);
    }

    
    private BindableTextEditor _owner;
    /// <summary>
    /// Created by Attach and cleared by Detach. While it is null the coerce hooks only store
    /// values.
    /// </summary>
    internal LinkTokenGenerator<T> _generator;

    public void Attach(BindableTextEditor owner)
    {
        _owner = owner;

        // Copies the current brushes and icon; later changes reach the generator through the
        // coerce hooks. Its callbacks go through the handler, so the command values current at
        // click time are used.
        _generator = new TGenerator
        {
            GetStore = () => _owner.LinkStore,
            Click = async args => await OnLinkClickedAsync(args),
            Preview = async args => await OnLinkPreviewedAsync(args),
            Background = Background,
            Foreground = Foreground,
            Svg = Svg
        };
        Check();
    }

    /// <summary>
    /// Adds the generator only if a text view exists and does not already contain it. Repeated
    /// calls are harmless, so Check can run again once the TextView is available.
    /// </summary>
    public void Check()
    {
        var tv = _owner?.TextView;

        if (tv is not null && _generator != null && !tv.ElementGenerators.Contains(_generator))
            tv.ElementGenerators.Add(_generator);
    }

    public void Detach()
    {
        var tv = _owner?.TextView;

        if (tv is not null && _generator != null)
            tv.ElementGenerators.Remove(_generator);

        // Cleared after removal so the coerce hooks stop updating a generator that is no longer
        // registered.
        _generator = null;
        _owner = null;
    }

    private async Task OnLinkClickedAsync(LinkClickArguments<T> args)
    {
        if(Click == null) return;
        await Click.ExecuteAsync((TClick)args);
        
        // Result is set by the command; true triggers a refresh of all token metadata on the
        // editor.
        if (args.Result)
        {
            _owner?.NotifyTokenMetadataChanged(BindableProperties.All);
        }
    }
    
    
    
    private async Task OnLinkPreviewedAsync(LinkPreviewArguments<T> args)
    {
        // The command gets the same args object, so a Preview it sets is visible to the
        // generator's tooltip handler after the await.
        if (Preview != null)
            await Preview.ExecuteAsync((TPreview)args);
    }
    
    public void InsertToken(Link link)
    {
        
        
    }
    
}
