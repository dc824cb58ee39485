// Stand-in for MailChimp.Net (MailChimp.Net.V3, not served): the manager's Lists, ListSegments, Campaigns and
// Content members that Weave calls, over HttpClient against the Mailchimp Marketing API v3:
//   GET lists, GET lists/{list_id}/segments, POST campaigns, PUT campaigns/{id}/content, POST campaigns/{id}/actions/send.
// The base URL is https://{dc}.api.mailchimp.com/3.0/ with {dc} the part of the API key after its last '-', unless
// the manager is given another (a "{dc}" in it is filled in the same way). HTTP Basic auth, the key as password.
// A failed call throws MailChimpException with the title and detail of Mailchimp's problem document.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MailChimp.Net.Core;
using MailChimp.Net.Models;

namespace MailChimp.Net
{
    public class MailChimpManager
    {
        public const string DefaultBaseUrl = "https://{dc}.api.mailchimp.com/3.0/";

        public MailChimpManager(string apiKey, string baseUrl = DefaultBaseUrl)
        {
            var api = new MailChimpApi(apiKey, baseUrl);
            Lists = new ListLogic(api);
            ListSegments = new ListSegmentLogic(api);
            Campaigns = new CampaignLogic(api);
            Content = new ContentLogic(api);
        }

        public ListLogic Lists { get; }
        public ListSegmentLogic ListSegments { get; }
        public CampaignLogic Campaigns { get; }
        public ContentLogic Content { get; }
    }

    public sealed class ListLogic(MailChimpApi api)
    {
        public Task<IEnumerable<List>> GetAllAsync() => api.GetAllAsync<List>("lists", "lists");
    }

    public sealed class ListSegmentLogic(MailChimpApi api)
    {
        public Task<IEnumerable<ListSegment>> GetAllAsync(string listId) =>
            api.GetAllAsync<ListSegment>($"lists/{Uri.EscapeDataString(listId)}/segments", "segments");
    }

    public sealed class CampaignLogic(MailChimpApi api)
    {
        public async Task<Campaign> AddAsync(Campaign campaign) =>
            (await api.SendAsync(HttpMethod.Post, "campaigns", campaign))!.Deserialize<Campaign>(MailChimpApi.Json)!;

        public Task SendAsync(string campaignId) =>
            api.SendAsync(HttpMethod.Post, $"campaigns/{Uri.EscapeDataString(campaignId)}/actions/send", null);
    }

    public sealed class ContentLogic(MailChimpApi api)
    {
        public Task AddOrUpdateAsync(string campaignId, ContentRequest content) =>
            api.SendAsync(HttpMethod.Put, $"campaigns/{Uri.EscapeDataString(campaignId)}/content", content);
    }

    public sealed class MailChimpApi
    {
        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        };

        private readonly HttpClient _client = new();

        internal MailChimpApi(string apiKey, string baseUrl)
        {
            if (baseUrl.Contains("{dc}"))
            {
                int dash = apiKey.LastIndexOf('-');
                if (dash < 0)
                    throw new ArgumentException("Invalid Mailchimp API key format.", nameof(apiKey));
                baseUrl = baseUrl.Replace("{dc}", apiKey[(dash + 1)..]);
            }
            _client.BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
            _client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("anystring:" + apiKey)));
        }

        internal async Task<IEnumerable<T>> GetAllAsync<T>(string path, string property)
        {
            var page = await SendAsync(HttpMethod.Get, path + "?count=1000", null);
            return page?[property]?.Deserialize<T[]>(Json) ?? [];
        }

        internal async Task<JsonNode?> SendAsync(HttpMethod method, string path, object? body)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            using var response = await _client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var node = text.Length == 0 ? null : JsonNode.Parse(text);
            if (!response.IsSuccessStatusCode)
                throw new MailChimpException($"{node?["title"] ?? response.ReasonPhrase}: {node?["detail"] ?? text}");
            return node;
        }
    }
}

namespace MailChimp.Net.Core
{
    /// <summary>
    /// Carries only a message here, unlike MailChimp.Net's exception, which also exposes fields of
    /// the problem document such as Title, Detail and Status.
    /// </summary>
    public class MailChimpException(string message) : Exception(message);

    /// <summary>
    /// Only Regular exists here, unlike MailChimp.Net, whose CampaignType also has Plaintext,
    /// Absplit, Rss and Variate.
    /// </summary>
    public enum CampaignType { Regular }

    /// <summary>
    /// Only Html exists here; MailChimp.Net's ContentRequest also offers plain text, URL, template
    /// and other content options.
    /// </summary>
    public class ContentRequest
    {
        public string? Html { get; set; }
    }
}

namespace MailChimp.Net.Models
{
    public class List
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class ListSegment
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class Campaign
    {
        public string? Id { get; set; }
        public CampaignType? Type { get; set; }
        public Setting? Settings { get; set; }
        public Recipient? Recipients { get; set; }
    }

    public class Setting
    {
        public string? SubjectLine { get; set; }
        public string? FromName { get; set; }
        public string? ReplyTo { get; set; }
    }

    public class Recipient
    {
        public string? ListId { get; set; }
        [JsonPropertyName("segment_opts")]
        public SegmentOptions? SegmentOptions { get; set; }
    }

    public class SegmentOptions
    {
        public int? SavedSegmentId { get; set; }
    }
}
