/*
 * Holds application settings and persists them as settings.json in a "Weave" folder under the
 * user's application data. Json.NET opt-in mode writes only members marked [JsonProperty], here
 * the private fields, while the MVVM toolkit generates observable properties from those fields.
 * LoadAsync overlays the file onto the defaults, then fills any folder setting that lacks a
 * bookmark. SaveAsync writes everything back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Weave.AI;
using Weave.Services;

namespace Weave.Models;

/// <summary>
/// With no parameterless constructor, Json.NET builds this through the primary constructor,
/// matching the Bookmark and Path keys to its parameters.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class BookmarkFolder(string bookmark, string path) : ObservableObject {
	[JsonProperty]
	public string Bookmark { get; init; } = bookmark;
	[JsonProperty]
	public string Path { get; init; } = path;
}

[JsonObject(MemberSerialization.OptIn)]
public partial class Settings : ObservableObject
{
	/// <summary>
	/// The attribute sits on the field, so the JSON key is "_documents" rather than the generated
	/// Documents property name.
	/// </summary>
	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _documents;

	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _scripts;
	
	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _formulae;
	
	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _blocks;
	
	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _profiles;

	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _themes;

	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _dictionaries;

	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _translations;

	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _presentations;

	[JsonProperty]
	[ObservableProperty]
	private BookmarkFolder? _chats;

	/// <summary>
	/// Defaults come from the engine constants and survive loading whenever the file lacks the key.
	/// </summary>
	[JsonProperty]
	[ObservableProperty]
	private string _chatGptApiBaseUrl = OpenAIChatGptEngine.DefaultApiBaseUrl;

	[JsonProperty]
	[ObservableProperty]
	private string _chatGptIssuer = OpenAIChatGptEngine.DefaultIssuer;

	[JsonProperty]
	[ObservableProperty]
	private string _chatGptClientId = OpenAIChatGptEngine.DefaultClientId;

	[JsonProperty]
	[ObservableProperty]
	private string _claudeAuthorizeEndpoint = AnthropicClaudeEngine.DefaultAuthorizeEndpoint;

	[JsonProperty]
	[ObservableProperty]
	private string _claudeTokenEndpoint = AnthropicClaudeEngine.DefaultTokenEndpoint;

	[JsonProperty]
	[ObservableProperty]
	private string _claudeApiBaseUrl = AnthropicApiKeyEngine.DefaultApiBaseUrl;

	[JsonProperty]
	[ObservableProperty]
	private string _claudeClientId = AnthropicClaudeEngine.DefaultClientId;

	[JsonProperty]
	[ObservableProperty]
	private string _mailchimpApiUrl = "https://{dc}.api.mailchimp.com/3.0/";

	private string GetSettingsFile(object? context) {
		string folder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Weave"
		);

		// Ensure the directory exists
		if (!Directory.Exists(folder)) {
			Directory.CreateDirectory(folder);
		}

		// Full path to settings file
		return Path.Combine(folder, "settings.json");
	}
	
	public async Task LoadAsync(object? context) {
		string settingsFile = GetSettingsFile(context);
		if (File.Exists(settingsFile)) {
			string json = await File.ReadAllTextAsync(settingsFile);
			Deserialize(json);
		}

		string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
		// Picks up the ten BookmarkFolder properties generated from the fields; the nullable
		// annotation does not change their runtime type.
		foreach (var property in GetType().GetProperties().Where(x => x.PropertyType == typeof(BookmarkFolder))) {
			if (property.GetValue(this) is BookmarkFolder { Bookmark.Length: > 0 })
				continue;
			// For Documents this gives <MyDocuments>/Weave/Documents; DoNotVerify above returns
			// that base path even if the folder is absent.
			string path = Path.Combine(documents, "Weave", property.Name);
			Directory.CreateDirectory(path);
			var folder = await DialogHelper.GetFolderAsync(context, path, create: false);
			// A cancelled dialog or a null bookmark stores "", so the next load asks again, while
			// the path is kept either way.
			property.SetValue(this, new BookmarkFolder(folder == null ? "" : await folder.SaveBookmarkAsync() ?? "", path));
		}
	}

	public async Task SaveAsync(object? context) {
		string settingsFile = GetSettingsFile(context);
		string json = Serialize();
		await File.WriteAllTextAsync(settingsFile, json);
	}
	
	private string Serialize() {
		return JsonConvert.SerializeObject(this);
	}
	
	private void Deserialize(string json) {
		// Only keys present in the JSON overwrite current values, so anything missing keeps its
		// default.
		JsonConvert.PopulateObject(json, this);
	}

}
