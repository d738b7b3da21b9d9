// Stands in for the MauiIcons.Material.Outlined package: the icon names the app uses (other icons
// are numeric casts), the markup extension and UseMaterialOutlinedMauiIcons.
using MauiIcons.Core;

[assembly: XmlnsDefinition("http://www.aathifmahir.com/dotnet/2022/maui/icons", "MauiIcons.Material.Outlined")]

namespace MauiIcons.Material.Outlined;

public enum MaterialOutlinedIcons
{
    AddTask = 1, ArrowSmallLeft_400, ArrowSmallRight_400, AutoStories, Autorenew, Book, Book4Edit_400, Check,
    CheckBox, CheckBoxOutlineBlank, ChevronLeft, ChevronRight, Close, CollectionsBookmark, Delete, Done_24filled,
    Edit, Event_available, Event_busy, Home, KeyboardArrowRight, LibraryMusic, Link, Logout, MarkAsRead,
    MarkAsUnread, Monitoring, Movie, Notes, Notifications24, OpenIn_400, Open_in_browser, Pause, PlayArrow,
    PlaylistAddCheck, PlaylistRemove, Remove, Search, Terminal, VolumeDown, VolumeUp,
}

public class MaterialOutlinedExtension : BaseIconExtension<MaterialOutlinedIcons>
{
}

public static class MaterialOutlinedBuilderExtensions
{
    public static MauiAppBuilder UseMaterialOutlinedMauiIcons(this MauiAppBuilder builder) => builder;
}
