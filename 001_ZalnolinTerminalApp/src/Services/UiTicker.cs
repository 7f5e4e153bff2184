using Avalonia.Threading;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Services;

/// <summary>
/// One display frame on the UI thread. Mutators only mark; this is what pushes.
/// 60 Hz while the terminal is in use; 10 Hz when it is not, so a minimized or
/// backgrounded window releases its CPU instead of redrawing 60 times a second.
/// </summary>
public sealed class UiTicker : IDisposable
{
    public static readonly TimeSpan Foreground = TimeSpan.FromMilliseconds(1000.0 / 60);
    public static readonly TimeSpan Background = TimeSpan.FromMilliseconds(100);

    private readonly DispatcherTimer _timer;
    private readonly MainViewModel _vm;

    public event Action? Frame;

    public UiTicker(MainViewModel vm)
    {
        _vm = vm;
        // Background priority lets input and layout run ahead of a frame.
        _timer = new DispatcherTimer(Foreground, DispatcherPriority.Background,
                                     (_, _) => Tick());
    }

    public void Start() => _timer.Start();

    /// <summary>
    /// Changing the interval takes effect on the running timer; it is not stopped.
    /// </summary>
    public void SetActive(bool active) =>
        _timer.Interval = active ? Foreground : Background;

    /// <summary>
    /// The view model applies its marked changes before Frame subscribers run, so they see the
    /// updated state.
    /// </summary>
    public void Tick()
    {
        _vm.ApplyFrame();
        Frame?.Invoke();
    }

    public void Dispose() => _timer.Stop();
}
