using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using VelneRo.Views;
using WinRT.Interop;

namespace VelneRo.Presentation.Pages;

/// <summary>
/// The setup wizard's window, modal over the main window. Closing it asks the wizard whether to
/// abort; the wizard closes it itself when it finishes or stops.
/// </summary>
public sealed class SetupWizardWindow : Window
{
    private const int GWLP_HWNDPARENT = -8;

    private readonly SetupWizardView _setupWizardView = new();
    private bool _isCloseAllowed;

    public SetupWizardWindow()
    {
        Content = _setupWizardView;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(720, 760));

        OverlappedPresenter presenter = OverlappedPresenter.CreateForDialog();
        nint ownerHandle = ((App)Application.Current).TryGetMainWindowHandle();
        if (ownerHandle != nint.Zero)
        {
            // A modal presenter needs its owner set first.
            nint handle = WindowNative.GetWindowHandle(this);
            _ = Environment.Is64BitProcess
                ? SetWindowLongPtr(handle, GWLP_HWNDPARENT, ownerHandle)
                : SetWindowLong(handle, GWLP_HWNDPARENT, ownerHandle);
            presenter.IsModal = true;
        }

        AppWindow.SetPresenter(presenter);

        _setupWizardView.CloseRequested += OnCloseRequested;
        AppWindow.Closing += OnAppWindowClosing;
        Closed += OnClosed;
    }

    public void Configure(string serialNumber)
    {
        _setupWizardView.Configure(serialNumber);
    }

    private void OnCloseRequested(object? sender, SetupWizardClosedEventArgs e)
    {
        _isCloseAllowed = true;
        Close();
    }

    private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_isCloseAllowed)
        {
            return;
        }

        args.Cancel = true;
        await _setupWizardView.RequestAbortAsync();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        ((App)Application.Current).RestoreMainWindowAfterWizard();
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    /// <summary>
    /// 32-bit user32.dll has no SetWindowLongPtrW; there a pointer fits in SetWindowLongW's LONG.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern nint SetWindowLong(nint hWnd, int nIndex, nint dwNewLong);
}
