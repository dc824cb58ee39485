/*
 * Keeps a static registry of publishing profile kinds, each with a display name, description, file
 * extension and concrete type, filled in order by the static constructor. The registry supplies
 * file-picker filters, either one per type or a combined filter over every registered extension.
 * It also creates profile instances by reflection from the first entry that matches a predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Platform.Storage;
using Weave.ViewModels;

namespace Weave.Models;

public class PublishingProfileCacheEntry
{
	public PublishingProfileCacheEntry(string name, string description, string extension, Type type)
	{
		Name = name;
		Description = description;
		Extension = extension;
		Type = type;
	}
	public string Name { get; }
	public string Description { get; }
	public string Extension { get; }
	public Type Type { get; }
}

public static class PublishingProfileCache
{
	private static readonly  List<PublishingProfileCacheEntry> _cache = new List<PublishingProfileCacheEntry>();

	/// <summary>
	/// Returns a copy of the list, so callers cannot add or remove entries through it.
	/// </summary>
	public static PublishingProfileCacheEntry[] Cache => _cache.ToArray();
	
	public static void Register<T>(string name, string description, string extension) where T : IPublishingProfile
	{
		_cache.Add(new PublishingProfileCacheEntry(name,description,extension,typeof(T)));
	}

	/// <summary>
	/// Its Patterns are filled only in the static constructor, after all registrations, e.g.
	/// "*.epubprofile".
	/// </summary>
	public static  FilePickerFileType AllPublishingProfiles = new FilePickerFileType("PublishingProfiles");
	
	static PublishingProfileCache()
	{
		Register<EpubProfile>("Epub Profiles", "Create Epub Document", ".epubprofile");
		Register<HtmlProfile>("Html Profiles", "Create Html Document", ".htmlprofile");
		Register<MailchimpProfile>("Mailchimp Profiles", "Send via Mailchimp", ".mailchimpprofile");
		Register<PandocProfile>("Pandoc Profiles", "Export using Pandoc", ".pandocprofile");
		Register<PresentationProfile>("Presentation Profiles", "Create Powerpoint Presentation", ".presentationprofile");
		Register<CssWordProfile>("CSS Word Profiles", "Create CSS-formatted Word Document", ".wordcssprofile");
		Register<TemplateWordProfile>("Template Word Profiles", "Create Template-formatted Word Document", ".wordtemplateprofile");
		Register<WordProfile>("Legacy Word Profiles", "Create Word Document", ".wordprofile");
		
		AllPublishingProfiles.Patterns = _cache.Select(x=>"*"+x.Extension).ToArray();
	}

	/// <summary>
	/// An unregistered type falls back to the combined filter; a registered type gets a JSON-typed
	/// filter for its single extension.
	/// </summary>
	public static FilePickerFileType FilePicker( Type type)
	{
		var entry = _cache.FirstOrDefault(x => x.Type == type);
		if (entry == null)
			return AllPublishingProfiles;
		return new FilePickerFileType(entry.Name)
		{
			Patterns = new[] {"*" + entry.Extension},
			AppleUniformTypeIdentifiers = ["public.json"],
			MimeTypes = ["application/json", "text/json"]
		};

	}

	/// <summary>
	/// CreateInstance needs a parameterless constructor. ViewModel is set only if the type has a
	/// public property of that name, and null is returned when no entry matches.
	/// </summary>
	public static IPublishingProfile? Create(Func<PublishingProfileCacheEntry,bool> predicate, ViewModelBase viewModel)
	{
		var item = _cache.FirstOrDefault(predicate);
		if (!Equals(item, null) && Activator.CreateInstance(item.Type) is IPublishingProfile profile)
		{
			profile.GetType().GetProperty("ViewModel")?.SetValue(profile, viewModel);
			return profile;
		}
		return null;
	}
	
	public static PublishingProfileCacheEntry? Find(Func<PublishingProfileCacheEntry,bool> predicate)
	{
		// If entries repeat, the one registered earliest wins.
		return _cache.FirstOrDefault(predicate);
	}
	
}
