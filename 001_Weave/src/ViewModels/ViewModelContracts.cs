/*
 * Declares view-model contracts: dialogs answering Ok or Cancel asynchronously with a bool,
 * selection over string items with a Selected predicate, runnable tasks, and review outcomes.
 */
namespace Weave.ViewModels;

public interface IDialogViewModel
{
    Task<bool> Ok();
    Task<bool> Cancel();
}

public interface ISelectionViewModel
{
    string Text { get; set; }
    string[] Items { get; }
    /// <summary>
    /// A predicate over a string, returning a bool for that item.
    /// </summary>
    Func<string, bool> Selected { get; }
}

public interface ITaskViewModel
{
    Task Run();
}

public enum ReviewOutcome
{
    Pending = 0,
    Applied = 1,
    Cancelled = 2,
}
