// Stands in for CommunityToolkit.Maui's file saver (a save dialog on a device): it writes the
// stream under FileSaver.Folder, which the host sets.
namespace CommunityToolkit.Maui.Storage;

public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
}

public record FileSaverResult(bool IsSuccessful);

public sealed class FileSaver : IFileSaver
{
    public static IFileSaver Default { get; } = new FileSaver();

    /// <summary>Where saved files go; the host names it.</summary>
    public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "saved");

    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, Path.GetFileName(fileName));
            await using var file = File.Create(path);
            await stream.CopyToAsync(file, cancellationToken);
            return new FileSaverResult(true);
        }
        catch
        {
            return new FileSaverResult(false);
        }
    }
}
