/*
 * Builds a side-by-side diff dialog from two texts. The constructor counts words for each title
 * and runs one line diff over both texts. It then turns each side's lines into a newline-joined
 * document plus a list of line kinds. The kinds line up index for index with the document lines,
 * so line i of the left document is described by LeftLineKinds[i]. DiffPlex's side-by-side model
 * pads gaps with imaginary lines, which keeps the two sides aligned row by row.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Weave.Controls.BindableEditor.Diff;
using Weave.Models;
using Weave.Utils;

namespace Weave.ViewModels;

public partial class DiffViewerViewModel : ViewModelBase, IDialogViewModel
{
    [ObservableProperty]
    private BindableText _leftDocument = new BindableText();
    [ObservableProperty]
    private BindableText _rightDocument = new BindableText();
    [ObservableProperty]
    private string _leftTitle = "";
    [ObservableProperty]
    private string _rightTitle = "";
    [ObservableProperty]
    private double _verticalScrollOffset;
    [ObservableProperty]
    private bool _wordWrap;

    public IReadOnlyList<DiffLineKind> LeftLineKinds { get; private set; } = new List<DiffLineKind>();
    public IReadOnlyList<DiffLineKind> RightLineKinds { get; private set; } = new List<DiffLineKind>();

    public DiffViewerViewModel(string leftText, string rightText, string leftTitle, string rightTitle)
    {
        var leftWords = MarkdownUtils.CountWords(leftText);
        var rightWords = MarkdownUtils.CountWords(rightText);

        // N0 adds group separators and drops decimals, so 12345 words shows as "Title [12,345
        // words]" under an en-US culture.
        LeftTitle = $"{leftTitle} [{leftWords:N0} words]";
        RightTitle = $"{rightTitle} [{rightWords:N0} words]";

        // Null texts are diffed as empty strings; the flags ignore whitespace differences but keep
        // case differences.
        var diff = SideBySideDiffBuilder.Diff(leftText ?? "", rightText ?? "", true, false);
        var (leftContent, leftKinds) = BuildSide(diff.OldText.Lines);
        var (rightContent, rightKinds) = BuildSide(diff.NewText.Lines);
        // The kinds lists are set before the documents load, so they are already in place once the
        // text appears.
        LeftLineKinds = leftKinds;
        RightLineKinds = rightKinds;

        LeftDocument.LoadAsync(leftContent);
        RightDocument.LoadAsync(rightContent);
    }

    /// <summary>
    /// A separator goes only between pieces, so 3 pieces give 2 newlines, 3 document lines and 3
    /// kinds. An empty list gives an empty string and no kinds.
    /// </summary>
    static (string, List<DiffLineKind>) BuildSide(List<DiffPiece> lines)
    {
        var sb = new StringBuilder();
        var kinds = new List<DiffLineKind>(lines.Count);

        for (int i = 0; i < lines.Count; i++)
        {
            var piece = lines[i];
            // A null piece text becomes an empty line, so the piece still takes its row.
            sb.Append(piece.Text ?? "");
            if (i < lines.Count - 1)
                sb.Append('\n');

            // Any ChangeType not listed, including Unchanged, maps to Unchanged.
            kinds.Add(piece.Type switch
            {
                ChangeType.Inserted => DiffLineKind.Inserted,
                ChangeType.Deleted => DiffLineKind.Deleted,
                ChangeType.Modified => DiffLineKind.Modified,
                ChangeType.Imaginary => DiffLineKind.Imaginary,
                _ => DiffLineKind.Unchanged,
            });
        }

        return (sb.ToString(), kinds);
    }

    /// <summary>
    /// Both buttons simply close the dialog; the viewer produces no result.
    /// </summary>
    public Task<bool> Ok() => Task.FromResult(true);
    public Task<bool> Cancel() => Task.FromResult(true);
}
