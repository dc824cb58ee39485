/*
 * Keeps derived views of the selected document current, along with session state. Each text change
 * pushes a due time one second ahead. A polling loop started in the constructor checks that time
 * every 100 ms and, once it has passed, runs one serialized refresh. The refresh compiles the
 * document and builds the outline, preview and word count off the UI thread, then posts the
 * results to it. Disposal cancels the loop and waits for it to finish.
 */
#pragma warning disable CA1416 // Validate platform compatibility

using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HtmlAgilityPack;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Scripting;
using Svg.Skia;
using Weave;
using Weave.AI;
using Weave.Controls;
using Weave.Models;
using Weave.Scripting;
using Weave.Services;
using Weave.ViewModels;
using Weave.Views;
using WeCantSpell.Hunspell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Web;
using System.Text.Encodings.Web;
using Avalonia.Styling;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using System.Xml.Linq;
using Avalonia.Media;
using SixLabors.Fonts;

namespace Weave.ViewModels
{
	public partial class MainViewModel : ViewModelBase, IDisposable
	{
		private const int AttachmentReadByteLimit = 262144;

		private Dictionary<string, string[]> _imagecache = new Dictionary<string, string[]>();

		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		private bool _updatingOutlineFromEditor;
		private bool _updatingEditorFromOutline;

		/// <summary>
		/// DateTime.MaxValue means nothing is pending, since the loop only acts when DateTime.Now
		/// is later than this value.
		/// </summary>
		private DateTime _updateDue = DateTime.MaxValue;
		private readonly Task _updateTask;
		/// <summary>
		/// With a count of one, only one UpdateAllOnce runs at a time, whichever caller starts it.
		/// </summary>
		private readonly SemaphoreSlim _updateGate = new(1, 1);

		public MainViewModel()
		{
			Blocks = [];
			Scripts = [];
			Exports = [];
			Documents = [];
			Chat = new ChatViewModel();
			ChatTemplates = [];
			OutlineRoot = [];
			RegisterLlmTools();

			// Any exception other than cancellation is logged and the loop keeps polling, so one
			// failed refresh does not stop later ones.
			_updateTask = Task.Run(async () =>
			{
				while (!_cts.Token.IsCancellationRequested)
				{
					try
					{
						if (DateTime.Now > _updateDue)
						{
							// Reset before awaiting, so an edit made during the refresh sets a new
							// due time and schedules another pass instead of being lost.
							_updateDue = DateTime.MaxValue;
							await UpdateAll();
						}
						await Task.Delay(100, _cts.Token);
					}
					catch (OperationCanceledException)
					{
						// do nothing - semantically this is the cancellation
					}
					catch (Exception ex)
					{
						Logger.Send(ex);
					}
				}
			}, _cts.Token);
		}

		private async Task UpdateAll()
		{
			// The editor's change command and the background loop both update; formulae share one script instance.
			await _updateGate.WaitAsync();
			try { await UpdateAllOnce(); } finally { _updateGate.Release(); }
		}

		private async Task UpdateAllOnce()
		{
			// The plain compile always feeds the word count, and it doubles as the preview text
			// when the preview is hidden.
			var plain = SelectedDocument != null ? await SelectedDocument.Compile(new CompileOptions(InlineImages: true)) : "";

			var markdown = SelectedDocument?.GetMarkdown() ?? "";

			// A second, costlier compile happens only when the preview is shown.
			var preview = Session.PreviewVisible && SelectedDocument != null
				? await SelectedDocument.Compile(new CompileOptions(true, true, true))
				: plain;

			ObservableCollection<DocumentNode>? newOutline = null;
			if (Session.OutlineVisible)
			{
				// Linked content is resolved relative to the document's own folder.
				newOutline = Session.IncludeLinkedContent && SelectedDocument != null
					? await MarkdownOutlineBuilder.BuildOutlineAsync(
						this,
						markdown,
						Path.GetDirectoryName(SelectedDocument.FullFileName),
						Session.OutlineLevel
					)
					: MarkdownOutlineBuilder.BuildOutline(markdown, Session.OutlineLevel);
			}

			// The results were computed on the background thread, so they are applied through the
			// UI dispatcher because they are bound properties.
			Dispatcher.UIThread.Post(() =>
			{
				if (newOutline != null)
				{
					OutlineRoot = newOutline;
				}
				if (Session.PreviewVisible) Preview = preview;

				CurrentWordCount = MarkdownOutlineBuilder.CountTotalWords(plain, Session.OutlineLevel);
			});
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing.
			if (!_disposed)
			{
				_disposed = true;
				if (disposing)
				{
					_cts.Cancel();
					try
					{
						// Cancellation inside Task.Delay is caught within the loop, so the task
						// normally ends cleanly. A start that was cancelled surfaces as an
						// AggregateException and is filtered out below.
						_updateTask.Wait();
					}
					catch (AggregateException e)
					when (e.InnerException is OperationCanceledException)
					{
						// do nothing - semantically this is the cancellation
					}
					catch (Exception ex)
					{
						Logger.Send(ex);
						throw;
					}
				}
			}
		}
		~MainViewModel()
		{
			// On the finalizer path no cancel or wait is done.
			Dispose(disposing: false);
		}
		bool _disposed = false;

		public void Dispose()
		{
			Dispose(disposing: true);

			GC.SuppressFinalize(this);
		}


		private IStorageFolder _lastFolder;


		public async Task UpdateSession(MarkdownDocument value)
		{
			// Skipped while a session is loading, so reopening files does not rewrite the recents
			// or the open-file list.
			if (_loadingSession) return;


			if (value?.File != null)
			{
				// Any existing entry is removed first, so the path moves to the front without
				// being duplicated.
				var recent = Session.Recents.FirstOrDefault(x => (Equals(x.FullPath, value.FullFileName)));
				if (recent != null)
				{
					Session.Recents.Remove(recent);
				}

				Session.Recents.Insert(0, new RecentFile { LastAccessTime = DateTime.Now, FullPath = value.FullFileName });
			}

			// Rebuilt from documents backed by a file, so unsaved documents are not restored.
			Session.OpenFiles.Clear();
			foreach (var doc in Documents.Where(x => x.File != null))
			{
				Session.OpenFiles.Add(doc.FullFileName);
			}

			await Session.SaveAsync(this);
		}

		private void DocumentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add &&
				e.NewItems?.Count > 0 &&
				SelectedDocument == null)
			{
				// When nothing is selected, the last of the newly added documents becomes
				// selected.
				SelectedDocument = e.NewItems[e.NewItems.Count - 1] as MarkdownDocument;
			}

			if (e.Action == NotifyCollectionChangedAction.Remove &&
				e.OldItems?.Count > 0 &&
				e.OldItems.Contains(SelectedDocument))
			{
				// The document now at the removed index is selected, clamped to the end. For
				// example, removing index 3 of 4 leaves 3 documents, and Math.Min(3, 2) selects
				// index 2.
				SelectedDocument = Documents.Count > 0
					? Documents[Math.Min(e.OldStartingIndex, Documents.Count - 1)]
					: null;
			}
		}

		private void SelectedDocumentTextChanged(object? sender, EventArgs e)
		{
			// Each keystroke defers the refresh again, so it runs one second after typing stops.
			_updateDue = DateTime.Now.AddSeconds(1);
		}

		bool _loadingSession;

		private void LogSelectedOutlineNode(DocumentNode? node)
		{
			var source = _updatingOutlineFromEditor ? "editor scroll"
				: _updatingEditorFromOutline ? "outline selection"
				: "tree selection";
			if (node == null)
			{
				Console.WriteLine($"DocumentOutline selected node cleared ({source})");
				return;
			}

			Console.WriteLine($"DocumentOutline selected node ({source}): line {node.LineNumber}, level {node.Level}, header \"{node.Name}\"");
		}

		private static DocumentNode? FindOutlineNodeForLine(IEnumerable<DocumentNode> nodes, int lineNumber)
		{
			DocumentNode? match = null;
			foreach (var node in FlattenOutline(nodes))
			{
				if (node.LineNumber <= 0 || node.LineNumber > lineNumber)
					continue;

				if (match == null || node.LineNumber >= match.LineNumber)
				{
					match = node;
				}
			}

			return match;
		}

		/// <summary>
		/// Pre-order, depth-first: each parent is yielded before its descendants.
		/// </summary>
		private static IEnumerable<DocumentNode> FlattenOutline(IEnumerable<DocumentNode> nodes)
		{
			foreach (var node in nodes)
			{
				yield return node;
				foreach (var child in FlattenOutline(node.Children))
				{
					yield return child;
				}
			}
		}
	}
}
