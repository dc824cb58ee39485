/*
 * Holds the Mailchimp campaign settings as observable properties and saves them to and restores
 * them from a string dictionary. These cover the API key, audience and segment names, sender
 * details, subject and CSS choice.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class MailchimpProfileProperties : PublishingProfileProperties
{
  /// <summary>
  /// The parenthesized defaults are placeholders. If left unchanged, MailchimpProfile's exact-name
  /// lookups fail unless a list or segment really has that name.
  /// </summary>
  [ObservableProperty] private string _apiKey = "(your api key)";
  [ObservableProperty] private string _audience = "(audience name)";
  [ObservableProperty] private string _segment = "(segment name)";
  [ObservableProperty] private string _email = "(sending email address)";
  [ObservableProperty] private string _name = "(sending name)";
  [ObservableProperty] private string _subject = "(subject line)";
  [ObservableProperty] private string _cssFile = "{auto}.css";

  protected override void DoSerialize(Dictionary<string, string> dict)
  {
    dict["ApiKey"] = ApiKey;
    dict["Audience"] = Audience;
    dict["Segment"] = Segment;
    dict["Email"] = Email;
    dict["Name"] = Name;
    dict["Subject"] = Subject;
    dict["CssFile"] = CssFile;
  }

  protected override void DoDeserialize(Dictionary<string, string> dict)
  {
    // Each missing key resets its property to the field's initial placeholder, so these defaults
    // must match the initializers, and the key names must match those written by DoSerialize.
    ApiKey = dict.TryGetValue("ApiKey", out var apikey) ? apikey : "(your api key)";
    Audience = dict.TryGetValue("Audience", out var audience) ? audience : "(audience name)";
    Segment = dict.TryGetValue("Segment", out var segment) ? segment : "(segment name)";
    Email = dict.TryGetValue("Email", out var email) ? email : "(sending email address)";
    Name = dict.TryGetValue("Name", out var name) ? name : "(sending name)";
    Subject = dict.TryGetValue("Subject", out var subject) ? subject : "(subject line)";
    CssFile = dict.TryGetValue("CssFile", out var cssfile) ? cssfile : "{auto}.css";
  }
}
