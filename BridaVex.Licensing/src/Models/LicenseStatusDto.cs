/*
 * JSON shapes exchanged with the local license API: the status snapshot with its per-module list,
 * the bodies for activation and demo registration, and the activation and validation replies.
 * JsonPropertyName fixes the camelCase wire names, and LicenseApiClient also deserializes with
 * case-insensitive matching. LicenseStateService keeps the last status object and derives its
 * badge text, summary text and module checks from it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BridaVex.Licensing.Models;

public sealed class LicenseStatusDto
{
    [JsonPropertyName("hardwareId")] public string? HardwareId { get; set; }
    [JsonPropertyName("isDemo")] public bool IsDemo { get; set; }
    [JsonPropertyName("demoDaysRemaining")] public int DemoDaysRemaining { get; set; }
    [JsonPropertyName("coreActive")] public bool CoreActive { get; set; }
    [JsonPropertyName("clockOk")] public bool ClockOk { get; set; }
    [JsonPropertyName("clockMessage")] public string? ClockMessage { get; set; }
    [JsonPropertyName("cloudUrl")] public string? CloudUrl { get; set; }
    [JsonPropertyName("moduleSummary")] public string? ModuleSummary { get; set; }
    /// <summary>
    /// When TotalModules is 0, LicenseStateService ignores ActiveCount and counts the Modules list
    /// itself.
    /// </summary>
    [JsonPropertyName("activeCount")] public int ActiveCount { get; set; }
    [JsonPropertyName("totalModules")] public int TotalModules { get; set; }
    [JsonPropertyName("pinRequired")] public bool PinRequired { get; set; }
    [JsonPropertyName("activeSessions")] public int ActiveSessions { get; set; }
    /// <summary>
    /// Defaults to 1 when the JSON omits the field, so the fallback seat text reads "0/1" rather
    /// than "0/0".
    /// </summary>
    [JsonPropertyName("maxConcurrentUsers")] public int MaxConcurrentUsers { get; set; } = 1;
    [JsonPropertyName("seatsAvailable")] public int SeatsAvailable { get; set; }
    /// <summary>
    /// When true, LicenseStateService shows the unlimited wording instead of the
    /// ActiveSessions/MaxConcurrentUsers ratio, but only if SeatSummary is blank.
    /// </summary>
    [JsonPropertyName("seatsUnlimited")] public bool SeatsUnlimited { get; set; }
    [JsonPropertyName("seatSummary")] public string? SeatSummary { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("installTrialActive")] public bool InstallTrialActive { get; set; }
    [JsonPropertyName("installTrialDaysRemaining")] public int InstallTrialDaysRemaining { get; set; }
    [JsonPropertyName("installTrialExpired")] public bool InstallTrialExpired { get; set; }
    /// <summary>
    /// Starts as an empty list, so reading Modules or counting it gives zero items when the field
    /// is absent from the JSON.
    /// </summary>
    [JsonPropertyName("modules")] public List<LicenseModuleDto> Modules { get; set; } = [];
}

public sealed class LicenseModuleDto
{
    /// <summary>
    /// Compared case-sensitively in LicenseStateService.IsEnabled, so its casing must match the
    /// constants in LicenseModuleCodes.
    /// </summary>
    [JsonPropertyName("moduleCode")] public string ModuleCode { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("category")] public string? Category { get; set; }
    /// <summary>
    /// A module counts as enabled only when Active is true and Reason is null; any non-null Reason
    /// overrides an active flag.
    /// </summary>
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("isDemo")] public bool IsDemo { get; set; }
    [JsonPropertyName("daysRemaining")] public int DaysRemaining { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("expiryDate")] public DateTimeOffset? ExpiryDate { get; set; }
    [JsonPropertyName("lastVerifiedAt")] public DateTimeOffset? LastVerifiedAt { get; set; }
    [JsonPropertyName("inheritedFromCore")] public bool InheritedFromCore { get; set; }
}

/// <summary>
/// Serialized as the JSON body of ActivateLicenseAsync.
/// </summary>
public sealed class LicenseActivateRequest
{
    [JsonPropertyName("pin")] public string Pin { get; set; } = "";
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; set; } = "";
}

public sealed class DemoRegisterRequest
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("phone")] public string Phone { get; set; } = "";
}

/// <summary>
/// Used for both successful and failed activation and demo replies, because PostAsync parses this
/// body even when the HTTP status is an error.
/// </summary>
public sealed class LicenseActivateResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// Unlike activation replies, a non-success HTTP status on validate makes PostAsync throw instead
/// of returning this object.
/// </summary>
public sealed class LicenseValidateResponse
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    /// <summary>Lisans sunucusu fetch veya DB update hatası — kod geçerli çözümlendi.</summary>
    [JsonPropertyName("skipped")] public bool Skipped { get; set; }
}
