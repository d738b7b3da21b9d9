// Stands in for CommunityToolkit.Maui's EventToCommandBehavior (namespace CommunityToolkit.Maui.Behaviors):
// it subscribes to the named event of the element it is attached to and runs Command.
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

public class EventToCommandBehavior : Behavior<VisualElement>
{
    public static readonly BindableProperty EventNameProperty = BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    public string? EventName { get => (string?)GetValue(EventNameProperty); set => SetValue(EventNameProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    EventInfo? _event;
    Delegate? _handler;

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        _event = bindable.GetType().GetRuntimeEvent(EventName ?? string.Empty)
            ?? throw new ArgumentException($"{nameof(EventToCommandBehavior)}: no event '{EventName}' on {bindable.GetType().Name}");
        _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, typeof(EventToCommandBehavior).GetMethod(nameof(OnTriggerHandled), BindingFlags.Instance | BindingFlags.NonPublic)!);
        _event.AddEventHandler(bindable, _handler);
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        _event?.RemoveEventHandler(bindable, _handler);
        base.OnDetachingFrom(bindable);
    }

    /// <summary>
    /// The base stub always passes null, while the toolkit's EventToCommandBehavior passes its
    /// CommandParameter or the event arguments run through its EventArgsConverter; this stub has
    /// neither property.
    /// </summary>
    protected virtual object? ResolveParameter(object? eventArgs) => null;

    void OnTriggerHandled(object? sender, object? eventArgs)
    {
        var parameter = ResolveParameter(eventArgs);
        if (Command?.CanExecute(parameter) == true)
            Command.Execute(parameter);
    }
}

/// <summary>Passes the event's arguments as the parameter.</summary>
public class EventToCommandBehavior<TType> : EventToCommandBehavior
{
    protected override object? ResolveParameter(object? eventArgs) => eventArgs is TType args ? args : default;
}
