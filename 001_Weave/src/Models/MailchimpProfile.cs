/*
 * Turns a Markdown document into an HTML email and sends it as a Mailchimp campaign. CSS loading
 * follows the other profiles, but here slides and implicit line breaks are always off. The HTML is
 * wrapped with inline CSS. A MailChimpManager then finds the audience list and saved segment by
 * name, creates a regular campaign aimed at that segment, uploads the HTML and sends it. Six
 * progress steps are reported. Any exception from manager setup onward is caught and returned as
 * text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Markdig;
using MailChimp.Net;
using MailChimp.Net.Core;
using MailChimp.Net.Models;
using Weave.MarkdigExtensions;
using Weave.ViewModels;

namespace Weave.Models;

public class MailchimpProfile : PublishingProfile<MailchimpProfileProperties>
{
  protected override async Task<string?> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report)
  {
    // Parse the CSS file
    string css;
    if (Properties.CssFile.Equals("{auto}.css", StringComparison.OrdinalIgnoreCase))
    {
      css = ViewModelBase.Theme.Css.Text;
    }
    else
    {
      css = await System.IO.File.ReadAllTextAsync(
        Path.Combine(
          context.Settings.Themes?.Path ?? "",
          Properties.CssFile
        ));
    }

    // Preprocess the Markdown
    await report("Preprocessing markdown", 1, 6);
    // The slide and line-break flags are fixed to false here, whatever the profile's own settings
    // are.
    var text = await PreprocessMarkdown(document, context, false, false, false, true);

    // Generate the HTML
    await report("Converting to HTML", 2, 6);
    // This pipeline is smaller than the HTML export's: it uses default pipe-table options and has
    // no grid tables or emphasis extras.
    var pipeline = new MarkdownPipelineBuilder()
      .UseAdvancedExtensions()
      .UsePipeTables()
      .UseSlideImages()
      .ConvertAnchorsToLinks()
      .Build();
    var html = Markdig.Markdown.ToHtml(text, pipeline);
    html = $"""
       <html>
       <head>
       <style>
       {css}
       </style>
       </head>
       <body>
       {html}
       </body>
       </html>
       """;

    // Create the Mailchimp manager
    await report("Setting up MailChimp", 3, 6);
    try
    {

      // The API endpoint comes from the application settings, while the key belongs to this
      // profile.
      var manager = new MailChimpManager(Properties.ApiKey, context.Settings.MailchimpApiUrl);

      // Find the audience
      var lists = await manager.Lists.GetAllAsync();
      // The audience name must match exactly, including letter case, and if several lists share
      // the name the first one returned is used.
      var list = lists.FirstOrDefault(x => string.Equals(x.Name, Properties.Audience));
      if (list == null)
      {
        return "Unknown List: " + Properties.Audience;
      }

      // Find the segment
      var segments = await manager.ListSegments.GetAllAsync(list.Id);
      // Segments are searched only within the chosen list, using the same exact-name rule.
      var segment = segments.FirstOrDefault(x => x.Name == Properties.Segment);
      if (segment == null)
      {
        return "Unknown Segment: " + Properties.Segment;
      }

      // Build the campaign
      var campaign = new Campaign
      {
        Type = CampaignType.Regular,
        Settings = new Setting
        {
          SubjectLine = Properties.Subject,
          FromName = Properties.Name,
          ReplyTo = Properties.Email,
        },
        Recipients = new Recipient
        {
          ListId = list.Id,
          SegmentOptions = new SegmentOptions
          {
            SavedSegmentId = segment.Id,
          }
        }
      };

      // Create the campaign
      await report("Creating Campaign", 4, 6);
      // The campaign is created before any content exists, and the Id returned by this call drives
      // the later calls. If a later step throws, nothing here removes the created campaign.
      var createdCampaign = await manager.Campaigns.AddAsync(campaign);

      // Insert the content
      await report("Adding Content", 5, 6);
      var savecontent = new ContentRequest
      {
        Html = html
      };

      await manager.Content.AddOrUpdateAsync(createdCampaign.Id, savecontent);

      // Send the campaign
      await report("Sending Campaign", 6, 6);
      // Sending happens only after the content upload completes, since each call is awaited in
      // turn.
      await manager.Campaigns.SendAsync(createdCampaign.Id);

      return "Successfully sent to Mailchimp";
    }
    catch (Exception ex)
    {
      // The exception is written to the console and also returned, with the message first and then
      // the stack trace, as the status text.
      Console.WriteLine(ex);
      return ex.Message + "\n" + ex.StackTrace;
    }
  }
}
