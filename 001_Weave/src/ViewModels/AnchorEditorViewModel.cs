/*
 * Three dialog view models share one pattern: the dialog calls Ok or Cancel, and both return true.
 * Ok either passes the edited values to a callback or writes them into a VariableLink.
 * VariableEditorViewModel keeps string, number and date versions of one value in step, using the
 * _syncing flag so that each setter's change handler does not start the others again. Every edit
 * to name, type, format or value rebuilds Preview through VariableLink.FormatValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.Models;
using Weave.Services;

namespace Weave.ViewModels
{
	public class UrlEditorViewModel : ViewModelBase, IDialogViewModel
	{
		/// <summary>
		/// The changed callback receives the edited label and URL only when Ok runs; Cancel never
		/// calls it.
		/// </summary>
		public UrlEditorViewModel(string caption, string text, Action<string,string> changed)
		{
			Label = caption;
			Url = text;

			Changed = changed;
		}

		public string Label { get; set; }

		public string Url { get; set; }

		public Action<string, string> Changed { get; }

		public Task<bool> Ok()
		{
			Changed(Label, Url);

			return Task.FromResult(true);
		}

		public Task<bool> Cancel()
		{
			return Task.FromResult(true);
		}
	}

	public class AnchorEditorViewModel : ViewModelBase, IDialogViewModel
	{
		/// <summary>
		/// Anchors holds the choices offered for Anchor. On Ok, the callback gets the label and the
		/// selected anchor.
		/// </summary>
		public AnchorEditorViewModel(string[] anchors, string label, string anchor, Action<string, string> changed)
		{
			Label = label;
			Anchor = anchor;
			Anchors = anchors;

			Changed = changed;
		}

		public string Label { get; set; }

		public string Anchor { get; set; }

		public string[] Anchors { get; set; }

		public Action<string, string> Changed { get; }

		public Task<bool> Ok()
		{
			Changed(Label, Anchor);

			return Task.FromResult(true);
		}

		public Task<bool> Cancel()
		{
			return Task.FromResult(true);
		}
	}

	public partial class VariableEditorViewModel : ViewModelBase, IDialogViewModel
	{
		private string[] _otherVariableNames;
		/// <summary>
		/// Set while one value handler writes the other value properties, so that their change
		/// handlers return at once.
		/// </summary>
		private bool _syncing;

		[ObservableProperty]
		private VariableLink _link;

		[ObservableProperty]
		private string _name;

		partial void OnNameChanged(string value)
		{
			UpdatePreview();
		}

		[ObservableProperty]
		private VariableType _type;

		partial void OnTypeChanged(VariableType value)
		{
			// In the constructor, Type is set before Creating, so a loaded link keeps its own
			// Format. Default formats apply only to later type changes on a new variable.
			if (!_creating)
				return;

			switch (value)
			{
				case VariableType.String:
					Format = "";
					break;
				case VariableType.Number:
					Format = "N2";
					break;
				case VariableType.Date:
					Format = "dd MMM yy";
					break;
				case VariableType.FileName:
					Format = "";
					break;
			}
			UpdatePreview();
		}

		[ObservableProperty]
		private string _format;

		partial void OnFormatChanged(string value)
		{
			UpdatePreview();
		}

		[ObservableProperty]
		private string _stringValue;

		partial void OnStringValueChanged(string? value)
		{
			// Without this guard, setting NumberValue here would run OnNumberValueChanged, which
			// writes StringValue back and clears DateValue. If the text is "abc", both NumberValue
			// and DateValue become null.
			if (_syncing)
				return;
			_syncing = true;
			if (!decimal.TryParse(value, out var f))
				NumberValue = null;
			else
				NumberValue = f;

			if (!DateTime.TryParse(value, out var d))
				DateValue = null;
			else
				DateValue = d;

			_syncing = false;
			UpdatePreview();
		}

		[ObservableProperty]
		private decimal? _numberValue;

		partial void OnNumberValueChanged(decimal? value)
		{
			if (_syncing)
				return;
			_syncing = true;
			// Editing the number replaces the text with the decimal's ToString output and drops
			// any date reading.
			StringValue = value?.ToString() ?? "";
			DateValue = null;
			_syncing = false;
			UpdatePreview();
		}

		[ObservableProperty]
		private DateTime? _dateValue;

		partial void OnDateValueChanged(DateTime? value)
		{
			if (_syncing)
				return;
			_syncing = true;
			// The "O" round-trip format is used so that Ok can store the same text later.
			StringValue = value?.ToString("O") ?? "";
			NumberValue = null;
			_syncing = false;
			UpdatePreview();
		}

		[ObservableProperty]
		private string _preview;

		[ObservableProperty]
		private bool _creating;

		private void UpdatePreview()
		{
			Preview = VariableLink.FormatValue(Name, Type, Format, StringValue);
		}

		/// <summary>
		/// The values of the VariableType enum, provided as a list the view can bind to when the
		/// user picks a type.
		/// </summary>
		public Array VariableTypes { get; } = Enum.GetValues(typeof(VariableType));

		public VariableEditorViewModel(VariableLink link, IEnumerable<string> otherVariableNames, bool creating)
		{
			_otherVariableNames = otherVariableNames.ToArray();

			Link = link;

			Name = link.Name;
			Format = link.Format;
			Type = link.Type;

			StringValue = link.Value;
			NumberValue = decimal.TryParse(link.Value, out var f) ? f : null;
			DateValue = DateTime.TryParse(link.Value, out var d) ? d : null;

			Creating = creating;
		}

		[RelayCommand]
		private async Task SelectFile()
		{
			// Single selection with no file filters. A cancelled dialog gives no file, and the
			// method returns without changes.
			var files = await DialogHelper.OpenFileDialogAsync(this, "Select File", false, null, Array.Empty<FilePickerFileType>());
			var file = files?.FirstOrDefault();
			if (file == null) return;

			var path = await DialogHelper.GetRelativePathAsync(this, file);
			// The path is assigned on the UI thread, because the assignment raises change
			// notifications and updates the preview.
			await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
			{
				StringValue = path;
			});
		}


		public Task<bool> Ok()
		{
			// A name that clashes is rejected only when a new variable is being created. Renaming
			// an existing variable is not checked.
			if (Creating)
				if (_otherVariableNames.Contains(Name))
					return Task.FromResult(false);

			Link.Name = Name;
			Link.Type = Type;
			Link.Format = Format;

			// The stored value comes from the representation that matches the type. For a Number,
			// text that does not parse leaves NumberValue null, so "" is stored. FileName and
			// String both store the raw text.
			switch (Link.Type)
			{
				case VariableType.String:
					Link.Value = StringValue;
					break;
				case VariableType.Number:
					Link.Value = NumberValue?.ToString() ?? "";
					break;
				case VariableType.Date:
					Link.Value = DateValue?.ToString("O") ?? "";
					break;
				default:
					Link.Value = StringValue;
					break;
			}

			return Task.FromResult(true);
		}

		public Task<bool> Cancel()
		{
			return Task.FromResult(true);
		}
	}
}
