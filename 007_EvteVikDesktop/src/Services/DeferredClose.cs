/*
 * Runs close-time cleanup only once, however many close requests arrive, and reports any failure.
 * It then posts a callback that sets AllowClose and calls close.
 */
namespace EvteVik.Desktop.Services;

public sealed class DeferredClose
{
    private Task? _pending;
    public bool AllowClose { get; private set; }
    public Task RequestAsync(Func<Task> cleanup, Action<Action> post, Action close, Action<Exception> error)
    {
        return _pending ??= Run();
        async Task Run()
        {
            try { await cleanup(); } catch (Exception e) { error(e); } finally { post(() => { AllowClose = true; close(); }); }
        }
    }
}
