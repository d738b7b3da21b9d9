namespace Bralarel.Client {
	using System = global::System;
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class Movie : ContentItemStreamable {
		
		[System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
		public string BaseUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("imdbId")]
		public string ImdbId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("tmdbId")]
		public System.Nullable<int> TmdbId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("originalTitle")]
		public string OriginalTitle { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("tagline")]
		public string Tagline { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("plot")]
		public string Plot { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("outline")]
		public string Outline { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("directors")]
		public string Directors { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("writers")]
		public string Writers { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("genres")]
		public string Genres { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("subtitles")]
		public System.Collections.Generic.List<Subtitle> Subtitles { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("hasSubtitles")]
		public bool HasSubtitles { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("nfoFileName")]
		public string NfoFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("bannerFileName")]
		public string BannerFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("posterFileName")]
		public string PosterFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("backdropFileName")]
		public string BackdropFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("fanartFileName")]
		public string FanartFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("thumbnailFileName")]
		public string ThumbnailFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("subtitlesUrls")]
		public System.Collections.Generic.List<string> SubtitlesUrls { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("rawSubtitlesUrls")]
		public System.Collections.Generic.List<string> RawSubtitlesUrls { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("toDevices")]
		public System.Collections.Generic.List<string> ToDevices { get; set; }
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class PathsConfig {
		
		[System.Text.Json.Serialization.JsonPropertyName("musicLibraryFolderPaths")]
		public System.Collections.Generic.List<string> MusicLibraryFolderPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicLibraryFolderPaths")]
		public System.Collections.Generic.List<string> ComicLibraryFolderPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("showLibraryFolderPaths")]
		public System.Collections.Generic.List<string> ShowLibraryFolderPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("movieLibraryFolderPaths")]
		public System.Collections.Generic.List<string> MovieLibraryFolderPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("bookLibraryFolderPaths")]
		public System.Collections.Generic.List<string> BookLibraryFolderPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("fileManagerRootPaths")]
		public System.Collections.Generic.List<string> FileManagerRootPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("bookLibraryBlackHoleFolderPath")]
		public string BookLibraryBlackHoleFolderPath { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicLibraryBlackHoleFolderPath")]
		public string ComicLibraryBlackHoleFolderPath { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("movieLibraryBlackHoleFolderPath")]
		public string MovieLibraryBlackHoleFolderPath { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("cacheFolderPath")]
		public string CacheFolderPath { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("allLibraryPaths")]
		public System.Collections.Generic.List<string> AllLibraryPaths { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("allManagedPaths")]
		public System.Collections.Generic.List<string> AllManagedPaths { get; set; }
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class Profile : BaseModel {
		
		[System.Text.Json.Serialization.JsonPropertyName("key")]
		public string Key { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("displayName")]
		public string DisplayName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("defaultBackgroundImage")]
		public string DefaultBackgroundImage { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("musicLibraryBackgroundImage")]
		public string MusicLibraryBackgroundImage { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicLibraryBackgroundImage")]
		public string ComicLibraryBackgroundImage { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("showLibraryBackgroundImage")]
		public string ShowLibraryBackgroundImage { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("movieLibraryBackgroundImage")]
		public string MovieLibraryBackgroundImage { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("bookLibraryBackgroundImage")]
		public string BookLibraryBackgroundImage { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("skin")]
		public string Skin { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("color")]
		public string Color { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("avatar")]
		public string Avatar { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("playLists")]
		public System.Collections.Generic.List<PlayList> PlayLists { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("linkedIdentities")]
		public System.Collections.Generic.List<LinkedIdentity> LinkedIdentities { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("apiKeys")]
		public System.Collections.Generic.List<ApiKey> ApiKeys { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("rsaKeys")]
		public System.Collections.Generic.List<RsaKey> RsaKeys { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("devices")]
		public System.Collections.Generic.List<Device> Devices { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("session")]
		public Session Session { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("identifiedBy")]
		public string IdentifiedBy { get; set; }
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class ProposedDownload : BaseModel {
		
		[System.Text.Json.Serialization.JsonPropertyName("libraryName")]
		public string LibraryName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("libraryId")]
		public string LibraryId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("provider")]
		public string Provider { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("providerId")]
		public string ProviderId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("uniqueId")]
		public string UniqueId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("encodedUniqueId")]
		public string EncodedUniqueId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("hidden")]
		public bool Hidden { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("detailsLink")]
		public string DetailsLink { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("imageLink")]
		public string ImageLink { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("encodedImageLink")]
		public string EncodedImageLink { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("previewImageUrl")]
		public string PreviewImageUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("title")]
		public string Title { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("abstract")]
		public string Abstract { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("downloadUrls")]
		public System.Collections.Generic.List<string> DownloadUrls { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("directDownloadUrl")]
		public string DirectDownloadUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("directDownloadFileName")]
		public string DirectDownloadFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("directDownloadDownloaded")]
		public bool DirectDownloadDownloaded { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
		public string BaseUrl { get; set; }
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class PushSettings {
		
		[System.Text.Json.Serialization.JsonPropertyName("ftpUrl")]
		public string FtpUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("ftpUser")]
		public string FtpUser { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("ftpPassword")]
		public string FtpPassword { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("folderPath")]
		public string FolderPath { get; set; }
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class Series : ContainerItem {
		
		[System.Text.Json.Serialization.JsonPropertyName("contentItems")]
		public System.Collections.Generic.List<Issue> ContentItems { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("length")]
		public long Length { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
		public string BaseUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("blackHole")]
		public bool BlackHole { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicVineId")]
		public System.Nullable<int> ComicVineId { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicVinePageUrl")]
		public string ComicVinePageUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicVineApiUrl")]
		public string ComicVineApiUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("comicVineIssueCount")]
		public int ComicVineIssueCount { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("ignoreScraping")]
		public bool IgnoreScraping { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("scraped")]
		public bool Scraped { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("monitor")]
		public bool Monitor { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("potentiallyMisplaced")]
		public bool PotentiallyMisplaced { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("proposedFolderName")]
		public string ProposedFolderName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("whole")]
		public bool Whole { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("missingIssues")]
		public System.Collections.Generic.List<int> MissingIssues { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("profileRelations")]
		public System.Collections.Generic.List<ContentItemProfileRelation> ProfileRelations { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("read")]
		public bool Read { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("readIssuesCount")]
		public int ReadIssuesCount { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("unReadIssuesCount")]
		public int UnReadIssuesCount { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("toDevices")]
		public System.Collections.Generic.List<string> ToDevices { get; set; }
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public partial class Show : ContainerItem {
		
		[System.Text.Json.Serialization.JsonPropertyName("contentItems")]
		public System.Collections.Generic.List<Episode> ContentItems { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("length")]
		public long Length { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
		public string BaseUrl { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("profileRelations")]
		public System.Collections.Generic.List<ContentItemProfileRelation> ProfileRelations { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("seen")]
		public bool Seen { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("episodeCount")]
		public int EpisodeCount { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("seenEpisodeCount")]
		public int SeenEpisodeCount { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("unseenEpisodeCount")]
		public int UnseenEpisodeCount { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("nfoFileName")]
		public string NfoFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("bannerFileName")]
		public string BannerFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("posterFileName")]
		public string PosterFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("fanartFileName")]
		public string FanartFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("thumbnailFileName")]
		public string ThumbnailFileName { get; set; }
		
		[System.Text.Json.Serialization.JsonPropertyName("toDevices")]
		public System.Collections.Generic.List<string> ToDevices { get; set; }
	}
}
