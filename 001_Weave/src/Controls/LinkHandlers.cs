/*
 * Declares link handler contracts for a BindableTextEditor: a handler exposes Attach to an owner,
 * Check and Detach, and a regex-based handler turns each Match into a Link through CreateLink.
 * Link arguments, completion display text and variable types complete the set.
 */
using System.Text.RegularExpressions;

namespace Weave.Controls;

public interface IBaseLinkHandler
{
    void Attach(BindableTextEditor owner);
    void Check();
    void Detach();
}

public interface ILinkHandler : IBaseLinkHandler
{
    Regex Regex { get; }
    Func<Match, Link> CreateLink { get; }
}

public interface ILinkArguments
{
    int Offset { get; set; }
    char Token { get; set; }
}

public interface ICompletionDisplay
{
    string Display { get; }
}

public enum VariableType
{
    String = 0,
    Number = 1,
    Date = 2,
    FileName = 3,
}
