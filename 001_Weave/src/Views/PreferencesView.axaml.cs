/*
 * Avalonia user control whose constructor builds its content from paired XAML markup.
 */
using Avalonia.Controls;

namespace Weave.Views
{
    public partial class PreferencesView : UserControl
    {
        public PreferencesView()
        {
            // Without this call the control's XAML-declared content is never loaded.
            InitializeComponent();
        }
    }
}
