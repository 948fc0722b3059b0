/*
 * Module codes as compile-time constants, so callers can name a module without going through the
 * catalog. ModuleCatalog builds its table from these values. LicenseStateService.IsEnabled
 * compares codes with exact, case-sensitive equality, so a code passed there must match the status
 * data letter for letter. ModuleCatalog.Find, by contrast, ignores case.
 */
namespace BridaVex.Licensing.Models;

/// <summary>Geriye uyumlu sabitler; tam katalog için <see cref="ModuleCatalog"/>.</summary>
public static class LicenseModuleCodes
{
    public const string CorePosErp = "CORE_POS_ERP";
    public const string Variant = "MOD_VARIANT";
    public const string Edonusum = "MOD_EDONUSUM";
    public const string FiscalDevice = "MOD_FISCAL_DEVICE";
    public const string OrderDispatch = "MOD_ORDER_DISPATCH";
    public const string MultiWarehouse = "MOD_MULTI_WAREHOUSE";
    public const string PriceList = "MOD_PRICE_LIST";
    public const string CurrentAccount = "MOD_CURRENT_ACCOUNT";
    public const string Trendyol = "MOD_TRENDYOL";
    public const string LabelDesigner = "MOD_LABEL_DESIGNER";
    public const string Scale = "MOD_SCALE";
    public const string MultiUser = "MOD_MULTI_USER";
    public const string DataTransfer = "MOD_DATA_TRANSFER";
    public const string ReportsPro = "MOD_REPORTS_PRO";
    public const string Restaurant = "MOD_RESTAURANT";
}
