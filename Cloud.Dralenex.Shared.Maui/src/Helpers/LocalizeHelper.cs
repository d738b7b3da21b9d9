/*
 * Parses each file in the relative Languages folder as JSON once, on first use of the class, and
 * passes that table to the shared localizer on every lookup.
 */
using System.Text.Json.Nodes;
using Cloud.Dralenex.Shared.Shared.Helpers;


namespace Cloud.Dralenex.Shared.Maui.Helpers;

public static class LocalizeHelper
{
    static readonly Dictionary<string, JsonNode> _languageFiles = [];

    static LocalizeHelper()
    {
        if (Directory.Exists("Languages") == true)
        {
            foreach(var file in Directory.GetFiles("Languages"))
            {
                var languageFile = JsonNode.Parse(File.ReadAllText(file), new(), new()
                {
                    AllowTrailingCommas = true
                });

                // Lowercased names without extension must be unique: en.json beside EN.json makes
                // Add throw inside the type initializer.
                _languageFiles.Add(Path.GetFileNameWithoutExtension(file).ToLower(), languageFile!);
            }
        }
    }

    public static string Localize(this string resourceKey, object? data = null) => Shared.Helpers.LocalizeHelper.Localize(_languageFiles, resourceKey, data);
}
