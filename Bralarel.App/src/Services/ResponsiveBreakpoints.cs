/*
 * Three layout size classes, ordered from smallest to largest.
 */
namespace Bralarel.App.Services;

public enum ResponsiveBreakpoints
{
    Small,
    Medium,
    Large
}
