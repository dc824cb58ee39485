/*
 * Carries one profile execution for a progress window. `Run` calls the profile's `ExecuteAsync`
 * with this view model and the document, applies each progress report on the UI thread, then hands
 * the returned string to the completion callback. `ChangeDecision` is a separate holder for an
 * accept, skip or edited suggestion.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Models;
using Weave.Services;

namespace Weave.ViewModels;

public partial class ProfileRunnerViewModel : ViewModelBase, ITaskViewModel
{
    private readonly IPublishingProfile _profile;
    private readonly MarkdownDocument _document;
    private readonly Action<string> _completed;

    [ObservableProperty]
    private string _status;
    [ObservableProperty]
    private int _current;
    [ObservableProperty]
    private int _total;

    public ProfileRunnerViewModel(IPublishingProfile profile, MarkdownDocument document, Action<string> completed)
    {
        _profile = profile;
        _document = document;
        _completed = completed;

        _status = "";
        // 100 is the total shown before the first progress report arrives.
        _total = 100;
    }

    public async Task Run()
    {
        var result = await _profile.ExecuteAsync(this, _document, async (status, current, total) =>
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                Status = status;
                Current = current;
                // The total is shown one higher than reported, so reaching the reported total
                // still falls short of full. For example, 10 of 10 displays as 10 of 11.
                Total = total + 1;
            });
        });
        _completed(result);
    }
}

public sealed class ChangeDecision
{
    public bool Accepted { get; set; }
    public bool Skipped { get; set; }
    public string EditedSuggestion { get; set; } = string.Empty;
}
