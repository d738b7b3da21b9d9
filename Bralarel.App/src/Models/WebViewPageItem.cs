/*
 * Describes one web page entry by display name, URL and icon.
 */
using MauiIcons.Material.Outlined;

namespace Bralarel.App.Models;

internal class WebViewPageItem
{
    public string DisplayName { get; set; }
    public string Url { get; set; }
    public MaterialOutlinedIcons Icon { get; set; }
}
