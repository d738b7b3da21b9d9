/*
 * Stores app settings as strings in the platform preferences or secure storage. Non-string values
 * are written as JSON, while strings are written raw. InstallPermissionAsked reads its value from
 * preferences on first access, keeps it in a nullable field, and writes changes straight back.
 * Each read returns the caller's fallback when the key is missing, empty or fails to deserialize.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cloud.Dralenex.Shared.Maui.Services;

public class BaseStateService : ObservableObject
{
    #region InstallPermissionAsked

    /// <summary>
    /// Null means preferences have not been read yet, which is different from a stored false.
    /// </summary>
    private bool? _installPermissionAsked = null;
    public bool InstallPermissionAsked
    {
        get
        {
            if (this._installPermissionAsked == null)
            {
                this._installPermissionAsked = GetFromStorage<bool>(nameof(this.InstallPermissionAsked));
            }

            // After the load above the field always holds a value, so the fallback here only
            // unwraps the nullable.
            return this._installPermissionAsked ?? false;
        }
        set
        {
            // A never-read field is null, so the first assignment always writes, even if it
            // matches what is stored.
            if (this._installPermissionAsked != value)
            {
                this._installPermissionAsked = value;
                SetToStorage(nameof(this.InstallPermissionAsked), this._installPermissionAsked);
            }
        }
    }


    #endregion


    public static T? GetFromStorage<T>(string key, T? valueIfEmpty = default)
    {
        var json = Preferences.Get(key, string.Empty);
        if (string.IsNullOrEmpty(json))
        {
            return valueIfEmpty;
        }

        // Strings are stored without JSON quotes, so this raw path must match the one in
        // SetToStorage.
        if (typeof(T) == typeof(string))
        {
            return (T?)(object)json;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return valueIfEmpty;
        }
    }

    public static void SetToStorage<T>(string key, T? value)
    {
        // For example, true is stored as "true", the string abc is stored as abc, and a null
        // non-string becomes the text "null".
        var text = typeof(T) == typeof(string) ? (string?)(object?)value : JsonSerializer.Serialize(value);
        Preferences.Set(key, text);
    }

    public static async Task<T?> GetFromProtectedStorage<T>(string key, T? valueIfEmpty = default)
    {
        var json = await SecureStorage.GetAsync(key);
        if (string.IsNullOrEmpty(json))
        {
            return valueIfEmpty;
        }

        if (typeof(T) == typeof(string))
        {
            return (T?)(object)json;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return valueIfEmpty;
        }
    }

    public static async Task SetToProtectedStorage<T>(string key, T? value)
    {
        var text = typeof(T) == typeof(string) ? (string?)(object?)value : JsonSerializer.Serialize(value);
        // Only a null string gives null text here, and that removes the key instead of storing it.
        if (text == null)
        {
            SecureStorage.Remove(key);
        }
        else
        {
            await SecureStorage.SetAsync(key, text);
        }
    }
}
