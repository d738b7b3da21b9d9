using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;


namespace Cloud.Dralenex.Shared.Maui.Helpers;

public static class ServiceHelper
{
    /// <summary>
    /// Read on every call, so it always reflects the running app's container.
    /// </summary>
    public static IServiceProvider? Current => IPlatformApplication.Current?.Services;

    /// <summary>
    /// Get service of type T from the IPlatformApplication.Current.Services.
    /// </summary>
    /// <returns>
    /// A service of type T. Note that T can be any nullable type. The DI system will
    /// return null if no service registration for type T is found.
    /// </returns>
    public static T? GetService<T>()
        where T : class
    {
        IServiceProvider? current = Current;
        if (current != null)
        {
            return current.GetService<T>();
        }

        return null;
    }
}
