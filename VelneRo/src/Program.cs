using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.Globalization;
using VelneRo.Core.Diagnostics;
using VelneRo.Services;

namespace VelneRo;

/// <summary>
/// Entry point. Only one instance runs: a second launch hands its activation to the first and
/// exits, so the running instance can show its window or act on the taskbar's exit item.
/// </summary>
public static class Program
{
    internal static string[] InitialLaunchArguments { get; private set; } = [];

    [STAThread]
    private static int Main(string[] args)
    {
        InitialLaunchArguments = args;
        WinRT.ComWrappersSupport.InitializeComWrappers();

        AppActivationArguments activationArguments = AppInstance.GetCurrent().GetActivatedEventArgs();
        AppInstance mainInstance = AppInstance.FindOrRegisterForKey(App.SingleInstanceKey);
        if (!mainInstance.IsCurrent)
        {
            // Redirected from a worker thread, so this thread is not the one the redirect waits on.
            Task.Run(() => mainInstance.RedirectActivationToAsync(activationArguments).AsTask()).Wait();
            return 0;
        }

        App.RegisterMainAppInstance(mainInstance, activationArguments);
        ApplySavedLanguageOverride();

        Application.Start(initializationParameters =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });

        return 0;
    }

    /// <summary>
    /// The language chosen on the debug page takes effect here, before any resource is loaded; an
    /// empty override means the system language.
    /// </summary>
    private static void ApplySavedLanguageOverride()
    {
        try
        {
            ApplicationLanguages.PrimaryLanguageOverride = LanguageOverrideService.GetSavedOverride();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning("Program.ApplySavedLanguageOverride", "Failed to apply the saved language override.", ex);
        }
    }
}
