/*
 * Chooses a printer profile from AppSettings and turns it into LabelPrintOptions. Find prefers the
 * requested id, then DefaultPrinterId, then the first profile. ToOptions falls back to the flat
 * fields on AppSettings when no profile exists, applying the same defaults: png output, 203 dpi
 * and port 9100. ForTemplate loads settings and chains the two. EnsureMigrated builds a "default"
 * profile from the flat fields when the list is empty. SyncLegacyFields copies the default profile
 * back into those fields, keeping both forms aligned.
 */
using BridaVex.Shared.Services;

namespace BridaVex.LabelDesigner.Services;

public static class PrintOptionsResolver
{
    /// <summary>
    /// Returns null only when there are no profiles; an id that matches nothing silently falls
    /// through to the default and then the first entry. Ids compare case-insensitively.
    /// </summary>
    public static PrinterProfile? Find(AppSettings settings, string? profileId)
    {
        if (settings.Printers.Count == 0)
            return null;

        if (!string.IsNullOrWhiteSpace(profileId))
        {
            var byId = settings.Printers.FirstOrDefault(p =>
                string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
            if (byId != null)
                return byId;
        }

        if (!string.IsNullOrWhiteSpace(settings.DefaultPrinterId))
        {
            var def = settings.Printers.FirstOrDefault(p =>
                string.Equals(p.Id, settings.DefaultPrinterId, StringComparison.OrdinalIgnoreCase));
            if (def != null)
                return def;
        }

        return settings.Printers[0];
    }

    /// <summary>
    /// Blank names and hosts become null, and non-positive dpi or port values are replaced. Because
    /// Find returns null only for an empty list, the fallback branch runs only when settings have
    /// no profiles.
    /// </summary>
    public static LabelPrintOptions ToOptions(PrinterProfile? profile, AppSettings fallback, int copies = 1,
        bool showDialog = true)
    {
        if (profile != null)
        {
            return new LabelPrintOptions
            {
                Copies = copies,
                ShowDialog = showDialog,
                PrinterName = string.IsNullOrWhiteSpace(profile.DeviceName) ? null : profile.DeviceName,
                OutputMode = string.IsNullOrWhiteSpace(profile.OutputMode) ? "png" : profile.OutputMode,
                PrintDpi = profile.PrintDpi > 0 ? profile.PrintDpi : 203,
                RawHost = string.IsNullOrWhiteSpace(profile.RawHost) ? null : profile.RawHost,
                RawPort = profile.RawPort > 0 ? profile.RawPort : 9100
            };
        }

        return new LabelPrintOptions
        {
            Copies = copies,
            ShowDialog = showDialog,
            PrinterName = string.IsNullOrWhiteSpace(fallback.PrinterName) ? null : fallback.PrinterName,
            OutputMode = string.IsNullOrWhiteSpace(fallback.OutputMode) ? "png" : fallback.OutputMode,
            PrintDpi = fallback.PrintDpi > 0 ? fallback.PrintDpi : 203,
            RawHost = string.IsNullOrWhiteSpace(fallback.RawHost) ? null : fallback.RawHost,
            RawPort = fallback.RawPort > 0 ? fallback.RawPort : 9100
        };
    }

    /// <summary>Şablon kaydındaki yazıcı profili + tasarım içinde seçilen profil.</summary>
    public static LabelPrintOptions ForTemplate(string? templatePrinterProfileId, int copies = 1,
        bool showDialog = true, string? overrideProfileId = null)
    {
        var settings = AppSettingsStore.Load();
        // A non-blank override wins over the profile id stored with the template.
        var pid = !string.IsNullOrWhiteSpace(overrideProfileId) ? overrideProfileId : templatePrinterProfileId;
        var profile = Find(settings, pid);
        return ToOptions(profile, settings, copies, showDialog);
    }

    /// <summary>
    /// Does nothing once any profile exists. It only changes the passed settings object and does
    /// not store it.
    /// </summary>
    public static void EnsureMigrated(AppSettings s)
    {
        if (s.Printers.Count > 0)
            return;

        // With all three flat fields blank, the profile has no device, and RawHost and RawPort
        // keep the PrinterProfile defaults.
        if (string.IsNullOrWhiteSpace(s.PrinterName) && string.IsNullOrWhiteSpace(s.OutputMode)
            && string.IsNullOrWhiteSpace(s.RawHost))
        {
            var empty = new PrinterProfile
            {
                Id = "default",
                Name = "Varsayılan yazıcı",
                DeviceName = "",
                OutputMode = "png",
                PrintDpi = 203
            };
            s.Printers.Add(empty);
            s.DefaultPrinterId = empty.Id;
            return;
        }

        // Otherwise the flat values carry over, with the same blank and non-positive fallbacks as
        // ToOptions; the device name doubles as the profile name.
        var p = new PrinterProfile
        {
            Id = "default",
            Name = string.IsNullOrWhiteSpace(s.PrinterName) ? "Varsayılan yazıcı" : s.PrinterName,
            DeviceName = s.PrinterName ?? "",
            OutputMode = string.IsNullOrWhiteSpace(s.OutputMode) ? "png" : s.OutputMode,
            PrintDpi = s.PrintDpi > 0 ? s.PrintDpi : 203,
            RawHost = s.RawHost ?? "",
            RawPort = s.RawPort > 0 ? s.RawPort : 9100
        };
        s.Printers.Add(p);
        s.DefaultPrinterId = p.Id;
    }

    /// <summary>
    /// Returns without changes when there are no profiles; otherwise it overwrites the flat fields
    /// from the default profile, so edits to those fields alone are lost.
    /// </summary>
    public static void SyncLegacyFields(AppSettings s)
    {
        var def = Find(s, s.DefaultPrinterId) ?? s.Printers.FirstOrDefault();
        if (def == null)
            return;
        s.PrinterName = def.DeviceName ?? "";
        s.OutputMode = def.OutputMode ?? "png";
        s.PrintDpi = def.PrintDpi > 0 ? def.PrintDpi : 203;
        s.RawHost = def.RawHost ?? "";
        s.RawPort = def.RawPort > 0 ? def.RawPort : 9100;
    }
}
