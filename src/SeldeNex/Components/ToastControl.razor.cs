/*
 * Shows a stack of text toasts and removes them one at a time on a five-second timer. Show appends
 * a message and increments a counter, starting the timer only when the counter was zero. Each tick
 * removes the oldest message and decrements the counter, stopping the timer at zero. For example,
 * two quick Show calls give a counter of 2, so the first toast goes after about 5 s and the second
 * after about 10 s.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeldeNex.Components;

public class ToastControl : ComponentBase, IDisposable
{
    private readonly List<string> _toasts = [];
    private readonly System.Timers.Timer _timer = new(TimeSpan.FromSeconds(5));
    private int _counter;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed top-4 left-1/2 -translate-x-1/2 z-[9999] flex flex-col gap-2 w-full max-w-sm px-4 pointer-events-none");
        foreach (var toast in _toasts)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pointer-events-auto\r\n                    bg-sky-500 text-white\r\n                    rounded-xl shadow-lg\r\n                    px-4 py-3\r\n                    border border-sky-400\r\n                    backdrop-blur-sm\r\n                    animate-[fadeIn_.2s_ease-out]");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "text-sm font-medium");
            builder.AddContent(6, toast);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _timer.Elapsed += TimerOnElapsed;
    }

    /// <summary>
    /// Elapsed fires on a timer thread, so the list change and the re-render go through InvokeAsync
    /// onto the renderer's context.
    /// </summary>
    private async void TimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        await InvokeAsync(() =>
        {
            _counter--;
            var key = _toasts.FirstOrDefault();
            if (key != null)
            {
                _toasts.Remove(key);
            }
            StateHasChanged();
            if (_counter <= 0)
            {
                _timer.Stop();
            }
        });
    }

    public async void Show(string message)
    {
        _toasts.Add(message);
        await InvokeAsync(StateHasChanged);

        if (_counter == 0)
        {
            _timer.Start();
        }

        _counter++;
    }

    public void Dispose()
    {
        _timer.Stop();
        // Unsubscribing stops further tick callbacks into the disposed component.
        _timer.Elapsed -= TimerOnElapsed;
        _timer.Dispose();
    }
}
