using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace Postern.App.Views;

/// <summary>
/// Press and hold on an element: once the pointer has stayed down on it for the hold time, the
/// feedback plays and the hold's action runs. Releasing, leaving or losing the pointer first
/// lets the press be an ordinary click.
/// </summary>
public static class HoldRaiser
{
    public static void Attach(UIElement element, Action feedback, Action onHold, Func<TimeSpan> holdTime)
    {
        DispatcherQueueTimer? timer = null;
        void Stop() => timer?.Stop();
        element.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) =>
        {
            timer ??= element.DispatcherQueue.CreateTimer();
            timer.Stop();
            timer.Interval = holdTime();
            timer.IsRepeating = false;
            timer.Tick -= OnTick;
            timer.Tick += OnTick;
            timer.Start();
        }), handledEventsToo: true);
        element.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => Stop()), handledEventsToo: true);
        element.PointerExited += (_, _) => Stop();
        element.PointerCanceled += (_, _) => Stop();
        element.PointerCaptureLost += (_, _) => Stop();

        void OnTick(DispatcherQueueTimer sender, object args)
        {
            sender.Stop();
            feedback();
            onHold();
        }
    }
}
