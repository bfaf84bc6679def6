/*
 * Opens the downloads page in the default browser, returning false rather than throwing when no
 * server is set or the shell cannot start it.
 */
using System;
using System.Diagnostics;

namespace VelneRo.Services;

/// <summary>
/// Opens the update server's downloads page in the default browser.
/// </summary>
public static class DownloadsPageLauncher
{
    public static Uri? DownloadsPageUri =>
        UpdateCheckService.UpdateServerUri is Uri serverUri ? new Uri(serverUri, "downloads") : null;

    public static bool TryOpen()
    {
        Uri? downloadsPageUri = DownloadsPageUri;
        if (downloadsPageUri == null)
        {
            return false;
        }

        try
        {
            using Process? browser = Process.Start(new ProcessStartInfo(downloadsPageUri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
