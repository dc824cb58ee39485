using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Weave.MailChimpConnector
{
    public static class MailchimpRawApi
    {
        /// <summary>
        /// Makes three calls in order: create the campaign, set its HTML, then send. Any failure
        /// throws from EnsureSuccessStatusCode, so a failure after creation leaves a created
        /// campaign unsent.
        /// </summary>
        public static async Task SendHtmlEmailAsync(
            string apiKey,
            string audienceListId,   // the Audience (List) to send to
            string fromEmail,        // must be verified in Mailchimp
            string fromName,
            string subject,
            string htmlBody)
        {
            // Mailchimp API key format: "xxxxxxxxxxxxxxxxxxxx-us21"
            // The part before the dash is the API key; after the dash is the datacenter.
            int dashIndex = apiKey.LastIndexOf('-');
            // LastIndexOf splits at the final dash only, so "abc-def-us21" gives "us21". A
            // trailing dash leaves an empty host label.
            if (dashIndex < 0)
                throw new ArgumentException("Invalid Mailchimp API key format.", nameof(apiKey));

            string datacenter = apiKey[(dashIndex + 1)..];           // e.g. "us21"
            string baseUrl = $"https://{datacenter}.api.mailchimp.com/3.0/";

            // One client per call, disposed when the method returns.
            using var client = new HttpClient();

            // Mailchimp uses HTTP Basic Auth — the password is the API key,
            // and the username can be anything (needs to be non-empty for HttpClient).
            string credentials = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"anystring:{apiKey}"));
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", credentials);

            // Create a new campaign
            // A campaign is the thing that gets sent to subscribers.
            var campaignPayload = JsonSerializer.Serialize(new
            {
                type = "regular",
                recipients = new
                {
                    list_id = audienceListId
                },
                settings = new
                {
                    subject_line = subject,
                    from_name = fromName,
                    reply_to = fromEmail
                }
            });

            // fromEmail is sent only as reply_to; the payload sets no other sender address.
            var campaignResponse = await client.PostAsync(
                baseUrl + "campaigns",
                new StringContent(campaignPayload, Encoding.UTF8, "application/json"));
            campaignResponse.EnsureSuccessStatusCode();

            string campaignJson = await campaignResponse.Content.ReadAsStringAsync();
            using var campaignDoc = JsonDocument.Parse(campaignJson);
            // GetProperty throws if the response has no id; a JSON null id raises the exception on
            // the next line.
            string campaignId = campaignDoc.RootElement.GetProperty("id").GetString()
                ?? throw new Exception("Mailchimp did not return a campaign ID.");

            // Set the HTML content of the campaign
            var contentPayload = JsonSerializer.Serialize(new
            {
                html = htmlBody
            });

            // The PUT replaces the campaign content with htmlBody.
            var contentResponse = await client.PutAsync(
                baseUrl + $"campaigns/{campaignId}/content",
                new StringContent(contentPayload, Encoding.UTF8, "application/json"));
            contentResponse.EnsureSuccessStatusCode();

            // Send it
            // This is the irreversible step — after this, it can't be unsent.
            var sendResponse = await client.PostAsync(
                baseUrl + $"campaigns/{campaignId}/actions/send",
                new StringContent("{}", Encoding.UTF8, "application/json"));
            sendResponse.EnsureSuccessStatusCode();
        }
    }
}
