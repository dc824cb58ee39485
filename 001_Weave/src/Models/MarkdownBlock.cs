/*
 * A named item that can hold markdown text, child items and a command.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Weave.Models;

public class MarkdownBlock
{
    public string Name { get; set; } = "";
    public string? Text { get; set; }
    public ObservableCollection<MarkdownBlock> Items { get; set; } = [];
    public ICommand? Command { get; set; }
}
