/*
 * Drives the theme editor, which holds one CSS Theme at a time and offers commands to create,
 * open, save, save-as and close it. After any save, if the edited theme's file name matches the
 * session's current theme name, the shared ViewModelBase.Theme is pointed at the saved file. It is
 * then reloaded, and its CSS text is pushed to the parent view model so the change shows at once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.Models;
using Weave.Services;
using Weave.Utils;

namespace Weave.ViewModels
{
	public partial class ThemeEditorViewModel : ViewModelBase
	{
		[ObservableProperty]
		private MainViewModel _parentViewModel;

		[ObservableProperty]
		private Theme? _theme;

		[ObservableProperty]
		private int _pageNumber;

		[RelayCommand]
		private Task New()
		{
			Theme = new Theme() {
				ViewModel = this,
			};

			return Task.CompletedTask;
		}

		[RelayCommand]
		private async Task Open()
		{
			var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Themes?.Bookmark);
			var files = await DialogHelper.OpenFileDialogAsync(this, "Open File", true, folder, new FilePickerFileType[] { FileUtils.CssFiles });
			// The dialog allows multiple selection, but only the last chosen file is opened.
			var file = files?.LastOrDefault();
			if (file == null) return;

			var theme = new Theme()
			{
				File = file,
				ViewModel = this,
			};
			// The theme is loaded before it is assigned, so bindings see it already filled.
			await theme.LoadAsync();
			Theme = theme;
		}

		[RelayCommand]
		private async Task Save()
		{
			if (Theme == null) return;
			// A file is asked for only on the first save. SaveAs always asks and changes the
			// theme's file.
			if (Theme.File == null)
			{
				var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Themes?.Bookmark);
				var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.CssFiles, Theme.FileName);
				if (file == null)
					return;
				Theme.File = file;
			}

			await Theme.SaveAsync();
			await ApplyIfSelected();
		}

		[RelayCommand]
		private async Task SaveAs()
		{
			if (Theme == null) return;

			var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Themes?.Bookmark);
			var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.CssFiles, Theme.FileName);
			if (file == null)
				return;
			Theme.File = file;

			await Theme.SaveAsync();
			await ApplyIfSelected();
		}

		private async Task ApplyIfSelected()
		{
			if (Theme!.FileName != Session?.ThemeName) return;
			// The static shared theme is pointed at the saved file and reloaded from disk, rather
			// than copied from the edited object.
			ViewModelBase.Theme.File = Theme.File;
			await ViewModelBase.Theme.LoadAsync();
			ParentViewModel.Css = ViewModelBase.Theme.Css.Text;
		}

		[RelayCommand]
		private Task Close()
		{
			// Discards the edited theme without saving it.
			Theme = null;

			return Task.CompletedTask;
		}
	}
}
