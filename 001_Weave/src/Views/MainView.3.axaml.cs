using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Weave.Views;

public partial class MainView : UserControl
{
}
