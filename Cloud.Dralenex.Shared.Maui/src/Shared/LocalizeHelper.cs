using System.Globalization;
using System.Text.Json.Nodes;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

/// <summary>
/// Internal: the app reaches it through Cloud.Dralenex.Shared.Maui.Helpers.LocalizeHelper, and
/// files importing both namespaces keep seeing that one only.
/// </summary>
internal static class LocalizeHelper
{
    /// <summary>
    /// Reads the dotted key (e.g. "ui.home") as a path in the language file of the current UI
    /// culture ("it-it", then "it", then "en"). A missing key yields the key itself. "{name}" in the
    /// text is filled from data's property of that name.
    /// </summary>
    public static string Localize(IReadOnlyDictionary<string, JsonNode> languageFiles, string resourceKey, object? data = null)
    {
        var culture = CultureInfo.CurrentUICulture;
        JsonNode? node = null;
        foreach (var name in new[] { culture.Name.ToLowerInvariant(), culture.TwoLetterISOLanguageName.ToLowerInvariant(), "en" })
        {
            if (languageFiles.TryGetValue(name, out node)) break;
        }

        foreach (var part in resourceKey.Split('.'))
        {
            node = (node as JsonObject)?[part];
        }

        if (node is not JsonValue value)
        {
            return resourceKey;
        }

        var text = value.ToString();
        if (data is null)
        {
            return text;
        }

        foreach (var property in data.GetType().GetProperties())
        {
            text = text.Replace("{" + property.Name + "}", Convert.ToString(property.GetValue(data), culture));
        }

        return text;
    }
}
