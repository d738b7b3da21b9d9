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
    /// text is filled from data's property or dictionary entry of that name.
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

        var values = data as IDictionary<string, object?>
            ?? data.GetType().GetProperties().ToDictionary(o => o.Name, o => o.GetValue(data));
        foreach (var (key, item) in values)
        {
            text = text.Replace("{" + key + "}", Convert.ToString(item, culture));
        }

        return text;
    }
}
