/*
 * Debounces an action: each call restarts a delay, and the action runs on the thread pool only
 * when no newer call has cancelled that delay, with the latest call's argument.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelneRo.Core.Usb;

internal static class DebounceExtension
{
    internal static Action<T> Debounce<T>(this Action<T> func, int milliseconds)
    {
        CancellationTokenSource cancelTokenSource = null;

        return arg =>
        {
            cancelTokenSource?.Cancel();
            cancelTokenSource = new CancellationTokenSource();

            // With 300 ms, calls at 0 and 200 ms run func once, near 500 ms, with the second
            // call's argument.
            Task.Delay(milliseconds, cancelTokenSource.Token)
                .ContinueWith(t =>
                {
                    if (!t.IsCanceled)
                    {
                        func(arg);
                    }
                }, TaskScheduler.Default);
        };
    }
}
