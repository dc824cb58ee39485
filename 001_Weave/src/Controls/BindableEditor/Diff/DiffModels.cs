/*
 * Classifies each diff line as unchanged, inserted, deleted, modified or imaginary.
 */
namespace Weave.Controls.BindableEditor.Diff;

public enum DiffLineKind { Unchanged, Inserted, Deleted, Modified, Imaginary }
