using System.Reflection;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class ResourceHelper
{
    /// <summary>
    /// The manifest resource of that full name (e.g. "Bralarel.App.Embedded.icon.ico"); the caller
    /// disposes it.
    /// </summary>
    public static Stream EmbeddedStreamResource(string resourceName, Assembly assembly)
        => assembly.GetManifestResourceStream(resourceName)
           ?? throw new FileNotFoundException($"Embedded resource '{resourceName}' not found in {assembly.GetName().Name}.");
}
