/*
 * Builds the tools the chat model can call. Each tool pairs a name, a description and a JSON
 * schema with a handler that reads its arguments from a JsonElement and returns an anonymous
 * result object; synchronous handlers wrap that object in Task.FromResult. Rule-set handlers work
 * on Chat.RuleSets, Chat.ActiveRuleSet and Chat.RuleSetStore, saving to the store and changing the
 * shared collections on the Avalonia UI thread through Dispatcher. Attachment handlers find
 * entries in Chat.Attachments by display name or path, then read or edit the files on disk, with
 * .xlsx files going through XlsxAttachmentHelper. Document handlers read SelectedDocument, and the
 * diff-based tools change anything only after the user accepts a DiffViewerViewModel dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using System;
using Weave.AI.Storage;
using Weave.AI.Tools;
using Weave.Controls;

namespace Weave.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Builds a tool that takes no arguments and summarizes every saved rule set. Its schema has an
    /// empty properties object and an empty required array, so the model can call it with {}.
    /// </summary>
    private LlmTool BuildListRuleSetsTool()
    {
        return new LlmTool
        {
            Name = "list_rule_sets",
            Description = "List the saved permanent rule sets the user has defined. Returns name, length-in-characters, and which set is active.",
            JsonSchema = new
            {
                type = "object",
                properties = new { },
                required = new string[] { }
            },
            Handler = _ =>
            {
                // The active name is read once so every entry is compared against the same value.
                // When nothing is active it is null, so isActive is false for any entry whose name
                // is non-null.
                var activeName = Chat.ActiveRuleSet?.Name;
                // The listing reports each set's length rather than its text, which keeps the
                // result short. A set with 120 characters reports length 120, and a null Content
                // counts as 0.
                var list = Chat.RuleSets.Select(r => new
                {
                    name = r.Name,
                    length = r.Content?.Length ?? 0,
                    isActive = string.Equals(r.Name, activeName, StringComparison.OrdinalIgnoreCase)
                }).ToList();
                // When no set is active, activeName is sent as an empty string rather than null.
                return Task.FromResult<object>(new
                {
                    count = list.Count,
                    activeName = activeName ?? string.Empty,
                    items = list
                });
            }
        };
    }

    /// <summary>
    /// Reads one rule set by name. An omitted, null, empty or whitespace name falls back to the
    /// active set.
    /// </summary>
    private LlmTool BuildGetRuleSetTool()
    {
        return new LlmTool
        {
            Name = "get_rule_set",
            Description = "Read the content of a permanent rule set. If 'name' is omitted, returns the currently active rule set. Useful before update_rule_set so you can preserve existing rules when modifying them.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "The name of the rule set to read. Omit to read the active set." }
                },
                required = new string[] { }
            },
            Handler = args =>
            {
                // TryGetProperty only checks that the property is present. A JSON null gives
                // GetString null, which the whitespace check below treats the same as an omitted
                // name. A non-string value such as a number makes GetString throw.
                string? requested = args.TryGetProperty("name", out var n) ? n.GetString() : null;
                var entry = string.IsNullOrWhiteSpace(requested)
                    ? Chat.ActiveRuleSet
                    : FindRuleSet(requested);
                // The error text depends on which lookup failed: there is no active set, or no set
                // matches the given name.
                if (entry == null)
                    return Task.FromResult<object>(new { success = false, error = string.IsNullOrWhiteSpace(requested) ? "No active rule set." : $"No rule set named '{requested}'." });
                return Task.FromResult<object>(new { success = true, name = entry.Name, content = entry.Content });
            }
        };
    }

    /// <summary>
    /// Creates and saves a new rule set without making it active.
    /// </summary>
    private LlmTool BuildCreateRuleSetTool()
    {
        return new LlmTool
        {
            Name = "create_rule_set",
            Description = "Create a new permanent rule set with the given name and content. Fails if a set with that name already exists. Does not switch the active set.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "Unique name for the rule set." },
                    content = new { type = "string", description = "The rule text. May be empty." }
                },
                required = new[] { "name" }
            },
            Handler = async args =>
            {
                // Missing or null arguments become empty strings. An empty content is saved as "",
                // while an empty name is rejected below.
                string name = args.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                string content = args.TryGetProperty("content", out var c) ? c.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return new { success = false, error = "Name is required." };
                // The duplicate check runs before anything is saved, so a rejected call leaves
                // both the store and the list unchanged.
                if (FindRuleSet(name) != null)
                    return new { success = false, error = $"A rule set named '{name}' already exists." };

                // The stored name is trimmed, so "  Style " is saved as "Style".
                var entry = new RuleSet { Name = name.Trim(), Content = content };
                // The set is saved to the store before the list is updated. If SaveAsync throws,
                // the list does not get the new entry.
                await Chat.RuleSetStore.SaveAsync(entry);
                // InvokeAsync runs the Add on the UI thread and is awaited, so the success result
                // is returned only after the list holds the entry.
                await Dispatcher.UIThread.InvokeAsync(() => Chat.RuleSets.Add(entry));
                return new { success = true, name = entry.Name };
            }
        };
    }

    /// <summary>
    /// Overwrites the whole content of a named set, or of the active set. There is no merge step,
    /// so any rules meant to stay must already be in the content passed in.
    /// </summary>
    private LlmTool BuildUpdateRuleSetTool()
    {
        return new LlmTool
        {
            Name = "update_rule_set",
            Description = "Replace the content of an existing rule set. Pass the FULL new content — not a diff. If 'name' is omitted, updates the active rule set. If you want to add to existing rules without losing them, call get_rule_set first and pass the merged content here.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "Name of the rule set to update. Omit to update the active one." },
                    content = new { type = "string", description = "The full new content for the rule set." }
                },
                required = new[] { "content" }
            },
            Handler = async args =>
            {
                string? requested = args.TryGetProperty("name", out var n) ? n.GetString() : null;
                // A missing content argument becomes an empty string, and that empty string is
                // then written over the set's existing rules.
                string content = args.TryGetProperty("content", out var c) ? c.GetString() ?? string.Empty : string.Empty;
                var entry = string.IsNullOrWhiteSpace(requested)
                    ? Chat.ActiveRuleSet
                    : FindRuleSet(requested);
                if (entry == null)
                    return new { success = false, error = string.IsNullOrWhiteSpace(requested) ? "No active rule set to update." : $"No rule set named '{requested}'." };

                // The new content is assigned on the UI thread and awaited before the save, so
                // SaveAsync writes the updated entry.
                await Dispatcher.UIThread.InvokeAsync(() => entry.Content = content);
                await Chat.RuleSetStore.SaveAsync(entry);
                // newLength is the character count of the content written. It is 0 when content
                // was omitted.
                return new { success = true, name = entry.Name, newLength = content.Length };
            }
        };
    }

    /// <summary>
    /// Copies the active set's content under a new name. The copy is not made active.
    /// </summary>
    private LlmTool BuildSaveRuleSetAsTool()
    {
        return new LlmTool
        {
            Name = "save_rule_set_as",
            Description = "Save the currently active rule set's content under a new name (creates a copy). Fails if a set with the new name already exists. Does not change which set is active.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "New name to save the active rule set under." }
                },
                required = new[] { "name" }
            },
            Handler = async args =>
            {
                string name = args.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return new { success = false, error = "Name is required." };
                // This check runs after the name check, so a blank name is reported first even
                // when no set is active.
                if (Chat.ActiveRuleSet == null)
                    return new { success = false, error = "No active rule set to copy." };
                if (FindRuleSet(name) != null)
                    return new { success = false, error = $"A rule set named '{name}' already exists." };

                // The content is read from the active set at this moment, and the new name is
                // trimmed the same way as in create_rule_set.
                var entry = new RuleSet { Name = name.Trim(), Content = Chat.ActiveRuleSet.Content };
                await Chat.RuleSetStore.SaveAsync(entry);
                await Dispatcher.UIThread.InvokeAsync(() => Chat.RuleSets.Add(entry));
                return new { success = true, name = entry.Name };
            }
        };
    }

    /// <summary>
    /// Makes a named rule set the active one.
    /// </summary>
    private LlmTool BuildSwitchRuleSetTool()
    {
        return new LlmTool
        {
            Name = "switch_rule_set",
            Description = "Make the named rule set the active one. From this point on it will be prepended to every chat turn until switched again or cleared.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "Name of the rule set to activate." }
                },
                required = new[] { "name" }
            },
            Handler = args =>
            {
                string name = args.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return Task.FromResult<object>(new { success = false, error = "Name is required." });
                var target = FindRuleSet(name);
                if (target == null)
                    return Task.FromResult<object>(new { success = false, error = $"No rule set named '{name}'." });
                // Post queues the assignment on the UI thread without waiting for it. The success
                // result can therefore be returned before ActiveRuleSet has actually changed.
                Dispatcher.UIThread.Post(() => Chat.ActiveRuleSet = target);
                return Task.FromResult<object>(new { success = true, name = target.Name });
            }
        };
    }

    /// <summary>
    /// Clears which rule set is active. Stored sets are not touched.
    /// </summary>
    private LlmTool BuildClearActiveRuleSetTool()
    {
        return new LlmTool
        {
            Name = "clear_active_rule_set",
            Description = "Deactivate the current rule set so no permanent rules are sent with future turns. Does not delete any saved rule set — only clears which one is active.",
            JsonSchema = new
            {
                type = "object",
                properties = new { },
                required = new string[] { }
            },
            Handler = _ =>
            {
                // wasActive is read before the reset is queued, so it tells the caller whether
                // anything was active. The call reports success either way.
                bool wasActive = Chat.ActiveRuleSet != null;
                Dispatcher.UIThread.Post(() => Chat.ActiveRuleSet = null);
                return Task.FromResult<object>(new { success = true, wasActive });
            }
        };
    }

    /// <summary>
    /// Removes a rule set from both the store and the list, and clears the active selection if that
    /// set was active.
    /// </summary>
    private LlmTool BuildDeleteRuleSetTool()
    {
        return new LlmTool
        {
            Name = "delete_rule_set",
            Description = "Permanently erase a saved rule set. If the deleted set was the active one, the active selection is cleared.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "Name of the rule set to delete." }
                },
                required = new[] { "name" }
            },
            Handler = async args =>
            {
                string name = args.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return new { success = false, error = "Name is required." };
                var target = FindRuleSet(name);
                if (target == null)
                    return new { success = false, error = $"No rule set named '{name}'." };

                // The set is deleted from the store by Id before the list changes. If DeleteAsync
                // throws, the entry stays in the list and stays active.
                await Chat.RuleSetStore.DeleteAsync(target.Id);
                // This is a reference comparison with the active entry. It is taken before removal
                // so the flag reflects the state at the moment of deletion.
                bool wasActive = target == Chat.ActiveRuleSet;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Both changes run in one UI-thread callback. The active selection is cleared
                    // only when it pointed at the removed entry.
                    Chat.RuleSets.Remove(target);
                    if (wasActive) Chat.ActiveRuleSet = null;
                });
                return new { success = true, name = target.Name, wasActive };
            }
        };
    }

    /// <summary>
    /// Lists every attachment together with whether its file still exists on disk and its size in
    /// bytes.
    /// </summary>
    private LlmTool BuildListAttachmentsTool()
    {
        return new LlmTool
        {
            Name = "list_attached_files",
            Description = "List the files the user has attached to this chat. Returns name, path, and size for each. Call this first to discover what's available before reading file contents.",
            JsonSchema = new
            {
                type = "object",
                properties = new { },
                required = new string[] { }
            },
            Handler = _ =>
            {
                var items = new List<object>();
                foreach (var a in Chat.Attachments)
                {
                    // The defaults -1 and false mean the file is missing or could not be
                    // inspected. Any exception from the existence check or from FileInfo is
                    // swallowed, so one bad path does not stop the listing.
                    long size = -1;
                    bool exists = false;
                    try
                    {
                        if (File.Exists(a.Path))
                        {
                            exists = true;
                            size = new FileInfo(a.Path).Length;
                        }
                    }
                    catch { }
                    items.Add(new
                    {
                        name = a.DisplayName,
                        path = a.Path,
                        size,
                        exists
                    });
                }
                // count equals the number of attachments, including those whose file is gone.
                return Task.FromResult<object>(new
                {
                    count = items.Count,
                    items
                });
            }
        };
    }

    /// <summary>
    /// Returns an attachment's text. Spreadsheets take a separate extraction path, and other files
    /// are read as text up to a byte limit.
    /// </summary>
    private LlmTool BuildReadAttachmentTool()
    {
        return new LlmTool
        {
            Name = "read_attached_file",
            Description = "Read the contents of an attached file by name or path. Files larger than ~256 KB are truncated. Use list_attached_files first to see what's available. For .xlsx attachments, content is extracted as Markdown-style text per sheet; pass optional 'sheet' and 'range' (A1, e.g. 'A1:D20') to scope the extract.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "The display name (e.g. 'notes.md') or full path of the attached file." },
                    sheet = new { type = "string", description = "xlsx only: restrict extraction to this sheet name." },
                    range = new { type = "string", description = "xlsx only: A1 range to extract, e.g. 'A1:D20'." }
                },
                required = new[] { "name" }
            },
            Handler = args =>
            {
                string requested = args.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(requested))
                    return Task.FromResult<object>(new { success = false, error = "No name or path provided." });

                // Picks the first attachment whose display name or full path equals the request,
                // ignoring case. For example, "NOTES.MD" matches an attachment named "notes.md".
                var match = Chat.Attachments.FirstOrDefault(a =>
                    string.Equals(a.DisplayName, requested, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a.Path, requested, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    return Task.FromResult<object>(new { success = false, error = $"No attachment matches '{requested}'." });

                // Everything that touches the file is inside this try. An I/O failure comes back
                // as success=false with the exception message instead of propagating.
                try
                {
                    // A file can be removed after it was attached, so its presence is checked
                    // again here.
                    if (!File.Exists(match.Path))
                        return Task.FromResult<object>(new { success = false, error = $"File no longer exists at {match.Path}." });

                    var info = new FileInfo(match.Path);

                    // .xlsx files are not read as raw text. ExtractText receives the optional
                    // sheet and range along with caps of 500 rows and 50 columns, and it reports
                    // truncation itself.
                    if (XlsxAttachmentHelper.IsXlsx(match.Path))
                    {
                        string? sheet = args.TryGetProperty("sheet", out var s) ? s.GetString() : null;
                        string? range = args.TryGetProperty("range", out var r) ? r.GetString() : null;
                        var result = XlsxAttachmentHelper.ExtractText(match.Path, sheet, range, maxRows: 500, maxCols: 50);
                        return Task.FromResult<object>(new
                        {
                            success = true,
                            name = match.DisplayName,
                            path = match.Path,
                            size = info.Length,
                            format = "xlsx-text",
                            sheets = result.Sheets,
                            truncated = result.Truncated,
                            content = result.Text
                        });
                    }

                    // For other files, the size in bytes is compared with AttachmentReadByteLimit,
                    // and only larger files are read partially.
                    bool truncated = false;
                    string content;
                    if (info.Length > AttachmentReadByteLimit)
                    {
                        truncated = true;
                        // Reads at most AttachmentReadByteLimit bytes from the start of the file
                        // and decodes only the bytes actually read as UTF-8. The size in the
                        // result still gives the full file length.
                        using var fs = File.OpenRead(match.Path);
                        var buf = new byte[AttachmentReadByteLimit];
                        int read = fs.Read(buf, 0, AttachmentReadByteLimit);
                        content = Encoding.UTF8.GetString(buf, 0, read);
                    }
                    else
                    {
                        // Files within the limit are read whole with File.ReadAllText.
                        content = File.ReadAllText(match.Path);
                    }

                    return Task.FromResult<object>(new
                    {
                        success = true,
                        name = match.DisplayName,
                        path = match.Path,
                        size = info.Length,
                        truncated,
                        content
                    });
                }
                catch (Exception ex)
                {
                    return Task.FromResult<object>(new { success = false, error = $"Could not read file: {ex.Message}" });
                }
            }
        };
    }

    /// <summary>
    /// Edits cells of an attached workbook. The user first sees a diff of old and new values, and
    /// the file is written only if they accept.
    /// </summary>
    private LlmTool BuildUpdateXlsxAttachmentTool()
    {
        return new LlmTool
        {
            Name = "update_xlsx_attachment",
            Description = "Apply targeted cell edits to an attached .xlsx file. Each edit names a sheet, an A1 cell reference (e.g. 'B7'), and the new string value. The user is shown a diff of the changed cells and must accept before the file is written in place. Untouched cells, formulas, and formatting are preserved. Existing formulas in target cells are replaced with the provided literal value.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    name = new { type = "string", description = "Display name or path of the .xlsx attachment to edit." },
                    edits = new
                    {
                        type = "array",
                        description = "List of cell edits to apply.",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                sheet = new { type = "string", description = "Sheet name." },
                                cell = new { type = "string", description = "A1 reference, e.g. 'B7'." },
                                value = new { type = "string", description = "New cell value (as string)." }
                            },
                            required = new[] { "sheet", "cell", "value" }
                        }
                    }
                },
                required = new[] { "name", "edits" }
            },
            Handler = async args =>
            {
                string requested = args.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(requested))
                    return new { success = false, applied = false, error = "No name or path provided." };

                var match = Chat.Attachments.FirstOrDefault(a =>
                    string.Equals(a.DisplayName, requested, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a.Path, requested, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    return new { success = false, applied = false, error = $"No attachment matches '{requested}'." };
                // The checks run in order: attachment match, .xlsx type, then file existence. Each
                // failure returns applied=false without opening the workbook.
                if (!XlsxAttachmentHelper.IsXlsx(match.Path))
                    return new { success = false, applied = false, error = "Attachment is not an .xlsx file." };
                if (!File.Exists(match.Path))
                    return new { success = false, applied = false, error = $"File no longer exists at {match.Path}." };

                // A missing or non-array edits value yields no edits. Items without a sheet or
                // cell are skipped, and a missing value becomes "". For example,
                // [{sheet:"S1",cell:"B7"},{cell:"C1"}] keeps one edit with value "" and drops the
                // second.
                var edits = new List<XlsxAttachmentHelper.CellEdit>();
                if (args.TryGetProperty("edits", out var editsEl) && editsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in editsEl.EnumerateArray())
                    {
                        string sheet = e.TryGetProperty("sheet", out var sh) ? sh.GetString() ?? "" : "";
                        string cell = e.TryGetProperty("cell", out var cl) ? cl.GetString() ?? "" : "";
                        string val = e.TryGetProperty("value", out var vl) ? vl.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(sheet) || string.IsNullOrWhiteSpace(cell)) continue;
                        edits.Add(new XlsxAttachmentHelper.CellEdit(sheet, cell, val));
                    }
                }
                // If every item was skipped, the call fails here before the workbook is opened.
                if (edits.Count == 0)
                    return new { success = false, applied = false, error = "No valid edits provided." };

                // Preview pairs each edit with the cell's current value without writing anything.
                // A read error ends the call before any dialog is shown.
                IReadOnlyList<(XlsxAttachmentHelper.CellEdit Edit, string OldValue)> changes;
                try
                {
                    changes = XlsxAttachmentHelper.Preview(match.Path, edits);
                }
                catch (Exception ex)
                {
                    return new { success = false, applied = false, error = $"Could not read workbook: {ex.Message}" };
                }

                // Builds two parallel texts with one line per change in the form "Sheet!Cell:
                // value", old values on the left and new on the right. For example, "Sheet1!B7:
                // 10" is shown against "Sheet1!B7: 12".
                var leftSb = new StringBuilder();
                var rightSb = new StringBuilder();
                foreach (var (edit, oldValue) in changes)
                {
                    leftSb.AppendLine($"{edit.Sheet}!{edit.CellRef}: {oldValue}");
                    rightSb.AppendLine($"{edit.Sheet}!{edit.CellRef}: {edit.Value}");
                }

                // The dialog is created and shown on the UI thread and awaited, so the handler
                // waits until the user closes it. The dialog's boolean result decides whether the
                // file is written.
                bool accepted = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var vm = new DiffViewerViewModel(
                        leftSb.ToString(),
                        rightSb.ToString(),
                        match.DisplayName + " (current)",
                        match.DisplayName + " (proposed)");
                    return Weave.Services.DialogHelper.ShowWindowAsync(
                        this, vm,
                        title: $"Apply {edits.Count} cell edit(s) to {match.DisplayName}?",
                        showFooter: true);
                });

                // A dismissal is reported as success with applied=false, which keeps a user's
                // choice separate from an error.
                if (!accepted)
                    return new { success = true, applied = false, edits = 0, message = "User dismissed the diff; file unchanged." };

                try
                {
                    // This is the only place the workbook is written, and only after acceptance.
                    // Write errors are returned as a result rather than thrown.
                    XlsxAttachmentHelper.ApplyEdits(match.Path, edits);
                }
                catch (Exception ex)
                {
                    return new { success = false, applied = false, error = $"Write failed: {ex.Message}" };
                }

                // edits is the number of parsed edits passed to ApplyEdits.
                return new { success = true, applied = true, edits = edits.Count };
            }
        };
    }

    /// <summary>
    /// Returns the full text and file name of the selected document.
    /// </summary>
    private LlmTool BuildGetDocumentTextTool()
    {
        return new LlmTool
        {
            Name = "get_document_text",
            Description = "Get the full text of the currently active document.",
            JsonSchema = new
            {
                type = "object",
                properties = new { },
                required = new string[] { }
            },
            Handler = _ =>
            {
                var doc = SelectedDocument;
                // The failure result still carries empty text and fileName, so the result has the
                // same fields in both cases.
                if (doc == null) return Task.FromResult<object>(new { success = false, text = "", fileName = "", error = "No document is open." });
                return Task.FromResult<object>(new { success = true, fileName = doc.FileName ?? "", text = doc.Document.Text });
            }
        };
    }

    /// <summary>
    /// Replaces the whole selected document with proposed text, but only after the user accepts a
    /// side-by-side diff.
    /// </summary>
    private LlmTool BuildShowDiffTool()
    {
        return new LlmTool
        {
            Name = "show_diff",
            Description = "Replace the ENTIRE active document with a proposed full text in a single all-or-nothing step. Shows a side-by-side diff (current on the left, proposed on the right) and the user either accepts the whole replacement or rejects it; there is NO per-change control. Use this for major rewrites, full regenerations, or short documents where reviewing edit-by-edit would be overkill. For many small word- or phrase-level changes (typos, grammar, copy-edits, style tweaks) that the user should approve individually, use `progressive_diff_review` instead. Returns once the user closes the diff window.",
            JsonSchema = new
            {
                type = "object",
                properties = new
                {
                    replacement = new { type = "string", description = "The proposed replacement text shown on the right side of the diff." },
                    title = new { type = "string", description = "Optional label for the right pane (e.g. the source of the proposal). Defaults to \"Proposed\"." }
                },
                required = new[] { "replacement" }
            },
            Handler = async args =>
            {
                string replacement = args.TryGetProperty("replacement", out var r) ? r.GetString() ?? string.Empty : string.Empty;
                // A title that is present but JSON null also falls back to "Proposed".
                string rightTitle = args.TryGetProperty("title", out var t) ? t.GetString() ?? "Proposed" : "Proposed";

                var doc = SelectedDocument;
                if (doc == null)
                    return new { success = false, accepted = false, message = "No document is open." };

                // The left pane shows a snapshot of the document text taken when the tool is
                // called.
                string leftText = doc.Document.Text;
                // A blank file name is replaced by a placeholder label, used for both the left
                // pane and the window title.
                string leftTitle = string.IsNullOrWhiteSpace(doc.FileName) ? "(current document)" : doc.FileName;

                // The dialog is shown on the UI thread and awaited. Its boolean result decides
                // whether the document is replaced.
                bool accepted = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var vm = new DiffViewerViewModel(leftText, replacement, leftTitle, rightTitle);
                    return Weave.Services.DialogHelper.ShowWindowAsync(
                        this,
                        vm,
                        title: $"Compare: {leftTitle} vs {rightTitle}",
                        showFooter: false);
                });

                if (accepted)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // The length is read again at apply time, so the selection covers the
                        // document as it is now, even if it changed while the dialog was open.
                        int endOffset = doc.Document.Text.Length;
                        // Passes a selection from offset 0 to that end, null start and end, and
                        // the replacement text, so the replacement spans the whole current
                        // content.
                        doc.Document.Set(
                            start: null,
                            end: null,
                            selection: new BindableSelection(0, endOffset),
                            text: replacement);
                    });
                }

                // success is true whenever a document was open. accepted and the message say
                // whether the text was actually replaced.
                return new
                {
                    success = true,
                    accepted,
                    message = accepted ? "User accepted; document replaced." : "User dismissed the diff; document unchanged."
                };
            }
        };
    }
}
