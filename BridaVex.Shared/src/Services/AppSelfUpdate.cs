/*
 * Asks the configured API whether a newer build of the running program exists and offers its
 * download link. Every exception, including an unreachable API or a cancelled token, ends the
 * check without any message.
 */
using System.Diagnostics;
using System.Windows;
using BridaVex.Shared.Helpers;

namespace BridaVex.Shared.Services;

public sealed class AppUpdateInfo
{
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
}

public static class AppSelfUpdate
{
    /// <summary>Asks the API for a newer version and offers its download; every failure is silent.</summary>
    public static async Task CheckAndPromptAsync(Window owner, CancellationToken ct)
    {
        try
        {
            var current = ProductVersion.Current;
            using var api = new ApiClient();
            api.Configure(SettingsService.Load().ApiBaseUrl, null);
            var info = await api.GetAsync<AppUpdateInfo>(
                $"/api/v1/app-updates/latest?app={Process.GetCurrentProcess().ProcessName}&current={current}", ct);
            // The prompt appears only for a parsable, strictly newer version that comes with a
            // download address. For example, a latest of "2.1.0" against an installed 2.0.5
            // prompts, while "2.0.5" or an empty string returns quietly.
            if (!Version.TryParse(info.LatestVersion, out var latest) || latest <= current
                || string.IsNullOrWhiteSpace(info.DownloadUrl))
                return;
            if (MessageBox.Show(owner, $"Yeni sürüm var: {latest} (kurulu: {current}). İndirilsin mi?", "BridaVex",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true })?.Dispose();
        }
        catch
        {
            /* no update check without the API */
        }
    }
}
