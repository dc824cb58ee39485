/*
 * Abstract base for publishing settings: content flags and a translation choice, saved to and
 * restored from a string dictionary. Serialize and Deserialize handle the shared keys first and
 * then call the derived class's DoSerialize or DoDeserialize. Keys written by the derived class
 * therefore come last and would overwrite a shared key of the same name. Missing or unparsable
 * flags fall back to the same values as the field initialisers.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public abstract partial class PublishingProfileProperties : ObservableObject
{
    [ObservableProperty]
    private bool _includeText = true;

    [ObservableProperty]
    private bool _expandLinks = true;

    [ObservableProperty]
    private string _translation = "(Auto)";

    [ObservableProperty]
    private bool _includeNotes = true;

    [ObservableProperty]
    private bool _includeAlerts = true;

    /// <summary>
    /// IncludeSlides is the only flag that is off by default, here and in Deserialize.
    /// </summary>
    [ObservableProperty]
    private bool _includeSlides;

    [ObservableProperty]
    private bool _implicitLineBreaks = true;

    protected abstract void DoSerialize(Dictionary<string,string> dict);
    protected abstract void DoDeserialize(Dictionary<string,string> dict);

    public virtual void Serialize(Dictionary<string,string> dict)
    {
        dict["IncludeText"] = $"{IncludeText}";
        dict["ExpandLinks"] = $"{ExpandLinks}";
        dict["IncludeNotes"] = $"{IncludeNotes}";
        dict["IncludeAlerts"] = $"{IncludeAlerts}";
        dict["IncludeSlides"] = $"{IncludeSlides}";
        dict["ImplicitLineBreaks"] = $"{ImplicitLineBreaks}";
        // A null Translation is stored as an empty string, and on reload that empty string is kept
        // rather than replaced by "(Auto)".
        dict["Translation"] = Translation ?? "";
        DoSerialize(dict);
    }

    public virtual void Deserialize(Dictionary<string,string> dict)
    {
        // The && short-circuits, so a missing key and unparsable text both give the default.
        IncludeText = dict.TryGetValue("IncludeText", out var includetext) && bool.TryParse(includetext, out var boolincludetext) ? boolincludetext : true;
        ExpandLinks = dict.TryGetValue("ExpandLinks", out var expandlinks) && bool.TryParse(expandlinks, out var boolexpandlinks) ? boolexpandlinks : true;
        IncludeNotes = dict.TryGetValue("IncludeNotes", out var includenotes) && bool.TryParse(includenotes, out var boolincludenotes) ? boolincludenotes : true;
        IncludeAlerts = dict.TryGetValue("IncludeAlerts", out var includealerts) && bool.TryParse(includealerts, out var boolincludealerts) ? boolincludealerts : true;
        IncludeSlides = dict.TryGetValue("IncludeSlides", out var includeslides) && bool.TryParse(includeslides, out var boolincludeslides) ? boolincludeslides : false;
        ImplicitLineBreaks = dict.TryGetValue("ImplicitLineBreaks", out var implicitlinebreaks) && bool.TryParse(implicitlinebreaks, out var boolimplicitlinebreaks) ? boolimplicitlinebreaks : true;
        Translation = dict.TryGetValue("Translation", out var translation) ? translation : "(Auto)";
        DoDeserialize(dict);
    }
}
