/*
 * Extends the base document into a publishing profile whose BindableText code is compiled, with a
 * bool result, and then executed asynchronously against a view model and MarkdownDocument.
 * Execution reports through a callback taking a string and two integers and returns a string.
 */
using Weave.ViewModels;

namespace Weave.Models;

public interface IPublishingProfile : IBaseDocument
{
    PublishingProfileProperties Properties { get; }
    BindableText Code { get; set; }
    bool Compile();
    string Result { get; set; }
    Task<string> ExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report);
}

/// <summary>
/// Profile types, stored as fixed integer values.
/// </summary>
public enum PublishingProfileType
{
    External = 0,
    Presentation = 1,
    MailChimp = 2,
    Html = 3,
    Epub = 4,
    Word = 5,
}

public enum WordProfileMode
{
    Css = 0,
    Template = 1,
}
