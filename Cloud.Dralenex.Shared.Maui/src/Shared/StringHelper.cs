using System.Security.Cryptography;
using System.Text;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class StringHelper
{
    /// <summary>
    /// SHA-256 of the UTF-8 text as lower-case hex, safe as a file name.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The bytes of a "data:[type][;base64],payload" URI, base64 or percent-encoded.
    /// </summary>
    public static Stream DataUriToStream(string dataUri)
    {
        var comma = dataUri.IndexOf(',');
        var header = dataUri[..comma];
        var payload = dataUri[(comma + 1)..];
        var bytes = header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
            ? Convert.FromBase64String(payload)
            : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));

        return new MemoryStream(bytes);
    }
}
