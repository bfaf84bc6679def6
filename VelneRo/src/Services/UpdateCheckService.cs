/*
 * On each check, downloads the plain text at the server's latest-version path and compares it with
 * this assembly's version. Any failure is logged and returned as Failed rather than thrown: an
 * unparseable reply, a network error, or the ten-second timeout.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using VelneRo.Core.Diagnostics;

namespace VelneRo.Services;

public enum UpdateCheckStatus
{
    Available,
    NotAvailable,
    Failed,
}

public sealed record UpdateCheckResult(UpdateCheckStatus Status);

/// <summary>
/// Asks the update server for the newest version and compares it with this build's version. The
/// server's address is the setting named by UpdateServerSetting, an environment variable holding
/// a base address such as "http://localhost:5080/"; without it every check fails.
/// </summary>
public sealed class UpdateCheckService
{
    internal const string UpdateServerSetting = "VELNERO_UPDATE_SERVER";

    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The setting is read on every access; a blank, relative or malformed value gives null.
    /// </summary>
    internal static Uri? UpdateServerUri =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(UpdateServerSetting)?.Trim(), UriKind.Absolute, out Uri? uri) ? uri : null;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        Uri? serverUri = UpdateServerUri;
        if (serverUri == null)
        {
            AppDiagnostics.LogWarning("UpdateCheckService.CheckForUpdatesAsync", $"No update server is set in {UpdateServerSetting}.");
            return new UpdateCheckResult(UpdateCheckStatus.Failed);
        }

        try
        {
            string latestText = await HttpClient.GetStringAsync(new Uri(serverUri, "latest-version"));
            // A leading v is dropped, so "v1.2.0" parses as 1.2.0. Version needs two to four
            // numeric parts, so "1" and "1.2-beta" both fail.
            if (!Version.TryParse(latestText.Trim().TrimStart('v', 'V'), out Version? latestVersion))
            {
                AppDiagnostics.LogWarning("UpdateCheckService.CheckForUpdatesAsync", $"The update server sent no version: \"{latestText}\"");
                return new UpdateCheckResult(UpdateCheckStatus.Failed);
            }

            Version currentVersion = typeof(App).Assembly.GetName().Version ?? new Version(0, 0);
            return new UpdateCheckResult(latestVersion > currentVersion ? UpdateCheckStatus.Available : UpdateCheckStatus.NotAvailable);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning("UpdateCheckService.CheckForUpdatesAsync", "The update check failed.", ex);
            return new UpdateCheckResult(UpdateCheckStatus.Failed);
        }
    }
}
