// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
// Licences stay in force: every path refuses, and nothing here can turn a licence on.
using System.Security.Cryptography;
using System.Text;

namespace BridaVex.Api.Stub;

public static partial class StubServer
{
    private static readonly string[] ModuleCodes =
    [
        "CORE_POS_ERP", "MOD_VARIANT", "MOD_EDONUSUM", "MOD_FISCAL_DEVICE", "MOD_ORDER_DISPATCH", "MOD_MULTI_WAREHOUSE",
        "MOD_PRICE_LIST", "MOD_CURRENT_ACCOUNT", "MOD_TRENDYOL", "MOD_LABEL_DESIGNER", "MOD_SCALE", "MOD_MULTI_USER",
        "MOD_DATA_TRANSFER", "MOD_REPORTS_PRO", "MOD_RESTAURANT"
    ];

    private const string Refusal = "Bu makinede geçerli bir lisans yok.";

    /// <summary>Derived from the machine, the same on every start.</summary>
    private static string MachineHardwareId() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("stub|" + Environment.MachineName)))[..24];

    private static void MapLicensing(WebApplication app)
    {
        app.MapGet("/api/license/status", () => new
        {
            hardwareId = MachineHardwareId(),
            isDemo = false,
            demoDaysRemaining = 0,
            coreActive = false,
            clockOk = true,
            activeCount = 0,
            totalModules = ModuleCodes.Length,
            pinRequired = false,
            activeSessions = 0,
            maxConcurrentUsers = 1,
            seatsAvailable = 0,
            seatsUnlimited = false,
            mode = "unlicensed",
            installTrialActive = false,
            installTrialDaysRemaining = 0,
            installTrialExpired = false,
            modules = ModuleCodes.Select(c => new
            {
                moduleCode = c,
                name = c,
                description = "",
                category = "",
                active = false,
                isDemo = false,
                daysRemaining = 0,
                reason = "NO_LICENSE",
                inheritedFromCore = false
            })
        });
        app.MapGet("/api/license/hardware-id", () => new { hardwareId = MachineHardwareId() });
        app.MapPost("/api/license/heal", () => new { healed = false });
        app.MapPost("/api/license/activate", () => Results.Json(new { success = false, message = Refusal }, statusCode: 403));
        app.MapPost("/api/license/register-demo", () => Results.Json(new { success = false, message = Refusal }, statusCode: 403));
        app.MapPost("/api/license/validate", () => new { valid = false, reason = "NO_LICENSE", skipped = false });
        app.MapGet("/api/v1/licensing/has-license", () => new { hasLicense = false, status = "NO_LICENSE", message = Refusal });

        // Cloud licence server (CloudLicenseActivator).
        app.MapPost("/api/cloud/activate", () => Results.Json(new { success = false, message = "Lisans sunucusu: " + Refusal }, statusCode: 403));
        app.MapPost("/api/cloud/register-demo", () => Results.Json(new { success = false, message = "Lisans sunucusu: demo kaydı kapalı." }, statusCode: 403));
    }
}
