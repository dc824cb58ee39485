/*
 * Holds an authorize URL that the user can open in a browser, plus the code they paste back;
 * Confirmed records whether a non-blank code was submitted.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Weave.ViewModels;

public partial class ClaudeOAuthCodeViewModel : ViewModelBase, IDialogViewModel
{
    [ObservableProperty]
    private string _authorizeUrl = string.Empty;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private bool _confirmed;

    public ClaudeOAuthCodeViewModel(string authorizeUrl)
    {
        AuthorizeUrl = authorizeUrl;
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        try
        {
            // Shell execution hands the URL to the system's default handler; any launch failure is
            // ignored, so the dialog stays usable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = AuthorizeUrl,
                    UseShellExecute = true
                });
        }
        catch { }
    }

    public Task<bool> Ok()
    {
        // Ok returns the same flag, so a blank or whitespace-only code gives false.
        Confirmed = !string.IsNullOrWhiteSpace(Code);
        return Task.FromResult(Confirmed);
    }

    public Task<bool> Cancel()
    {
        // Cancel always returns true and clears Confirmed, so Confirmed alone tells a cancel from
        // an accepted code.
        Confirmed = false;
        return Task.FromResult(true);
    }
}
