/*
 * Code-behind that loads the view's markup when constructed.
 */
using Avalonia.Controls;

namespace Weave.Views
{
	public partial class WordCountEditorView : UserControl
	{
		public WordCountEditorView()
		{
			InitializeComponent();
		}
	}
}
