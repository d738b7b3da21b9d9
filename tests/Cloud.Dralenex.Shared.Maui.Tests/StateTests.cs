/*
 * Checks state storage and the working indicator. Values stored with SetToStorage must read back
 * from Preferences, with strings kept as plain text, and unreadable or absent entries give the
 * caller's default. The protected variants do the same through SecureStorage. The working service
 * reports true while any scope is open and signals only when that value changes.
 */
using Cloud.Dralenex.Shared.Maui.Services;

namespace Cloud.Dralenex.Shared.Maui.Tests;

public class BaseStateServiceTests
{
    public BaseStateServiceTests() => TestHost.Init();

    [Fact]
    public async Task Values_survive_a_round_trip_through_preferences_and_secure_storage()
    {
        // A list is serialized on write and deserialized on read.
        BaseStateService.SetToStorage("state.list", new List<int> { 1, 2 });
        Assert.Equal([1, 2], BaseStateService.GetFromStorage<List<int>>("state.list"));

        BaseStateService.SetToStorage("state.text", "plain");
        // Strings are stored as raw text, not JSON-quoted, so Preferences returns "plain"
        // directly.
        Assert.Equal("plain", Preferences.Get("state.text", ""));
        Assert.Equal("plain", BaseStateService.GetFromStorage<string>("state.text"));

        Preferences.Set("state.broken", "{not json");
        // Text that fails to parse yields the supplied default, here 7, instead of throwing.
        Assert.Equal(7, BaseStateService.GetFromStorage("state.broken", 7));
        Assert.Equal(9, BaseStateService.GetFromStorage("state.absent", 9));

        // Two separate instances share the value because it lives in storage, not in the instance.
        new BaseStateService().InstallPermissionAsked = true;
        Assert.True(new BaseStateService().InstallPermissionAsked);

        await BaseStateService.SetToProtectedStorage("state.key", "secret");
        Assert.Equal("secret", await BaseStateService.GetFromProtectedStorage<string>("state.key"));
        // Storing null makes the next read fall back to the supplied default.
        await BaseStateService.SetToProtectedStorage<string>("state.key", null);
        Assert.Equal("none", await BaseStateService.GetFromProtectedStorage("state.key", "none"));
    }
}

public class IsWorkingServiceTests
{
    [Fact]
    public void The_service_works_while_any_scope_is_open_and_signals_only_changes()
    {
        var service = new IsWorkingService();
        var signals = new List<bool>();
        // The subject replays its current value on subscribe, so the first signal is the initial
        // false.
        service.IsWorkingSubject.Subscribe(signals.Add);

        var outer = service.GetWorkingScope(scopeName: "outer");
        // Opening the inner scope while outer is open gives no signal, because the value stays
        // true.
        var inner = service.GetWorkingScope(outer, "inner");
        inner.Dispose();
        Assert.True(service.IsWorkingSubject.Value);
        outer.Dispose();

        // One false on subscribe, true when outer opened, false when outer closed; inner changed
        // nothing.
        Assert.Equal([false, true, false], signals);
    }
}
