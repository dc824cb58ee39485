/*
 * Declares a selection view model exposing text, items and a selection callback.
 */
namespace Weave.ViewModels
{
    public class SelectionViewModel : ViewModelBase, ISelectionViewModel
    {
        public string Text { get; set; }

        public string[] Items { get; }

        public Func<string, bool> Selected { get; }
    }
}
