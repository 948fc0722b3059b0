/*
 * Fixed table of all fifteen LicenseModuleCodes values, each with a display name, description and
 * category, plus lookup helpers. Find scans the table linearly with a case-insensitive match.
 * Label falls back to the raw code when no entry matches, so unknown codes from the license API
 * still display. The table is built from the LicenseModuleCodes constants, so those values and
 * these entries must stay aligned.
 */
using System;

namespace BridaVex.Licensing.Models;

/// <summary>
/// POS ERP modül kataloğu — desktop UI ve lisans API buradan beslenir.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>
    /// Category is a display string used for grouping. Grandfathered defaults to false; it is true
    /// for eleven add-ons and false for the core, Trendyol, label designer and restaurant entries.
    /// </summary>
    public sealed record Entry(
        string Code,
        string Name,
        string Description,
        string Category,
        bool Grandfathered = false);

    /// <summary>
    /// Returns the first entry whose code matches the argument, or null when none does. A null
    /// argument matches nothing, since no entry code is null.
    /// </summary>
    public static Entry? Find(string code)
    {
        foreach (var e in All)
        {
            // The comparison ignores case, so "mod_scale" finds the MOD_SCALE entry.
            if (string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase))
                return e;
        }

        return null;
    }

    /// <summary>
    /// Label("MOD_RESTAURANT") gives "Restoran / Adisyon", while an unknown code such as "MOD_X"
    /// comes back unchanged.
    /// </summary>
    public static string Label(string code) => Find(code)?.Name ?? code;

    /// <summary>
    /// Find scans this array from the start on each call and stops at the first match; the core
    /// entry is listed first.
    /// </summary>
    public static readonly Entry[] All =
    [
        new(LicenseModuleCodes.CorePosErp,
            "POS / ERP Çekirdek",
            "Satış, ürün, cari, kasa ve temel ERP işlemleri",
            "Çekirdek"),

        new(LicenseModuleCodes.Variant,
            "Varyant Yönetimi",
            "Beden/renk matrisi, çoklu barkod ve varyant stokları",
            "Ürün",
            Grandfathered: true),

        new(LicenseModuleCodes.Edonusum,
            "e-Fatura / e-Arşiv",
            "Doğan e-Dönüşüm ile e-fatura gönderimi ve gelen kutusu",
            "Fatura",
            Grandfathered: true),

        new(LicenseModuleCodes.FiscalDevice,
            "Mali Cihaz / ÖKC",
            "Yazarkasa ve mali cihaz entegrasyonu",
            "Donanım",
            Grandfathered: true),

        new(LicenseModuleCodes.OrderDispatch,
            "Sipariş & İrsaliye",
            "Sipariş → irsaliye → fatura belge zinciri",
            "Fatura",
            Grandfathered: true),

        new(LicenseModuleCodes.MultiWarehouse,
            "Çoklu Depo / Şube",
            "Birden fazla depo ve şube yönetimi (çekirdek: 1 depo)",
            "Stok",
            Grandfathered: true),

        new(LicenseModuleCodes.PriceList,
            "Fiyat Listeleri & Toptan",
            "Çoklu fiyat listesi ve toptan satış fiyatları",
            "Ürün",
            Grandfathered: true),

        new(LicenseModuleCodes.CurrentAccount,
            "Cari Hesap & Tahsilat",
            "Açık hesap satış, cari ekstre ve tahsilat",
            "Cari",
            Grandfathered: true),

        new(LicenseModuleCodes.Trendyol,
            "Pazaryeri (Trendyol / YS / Getir)",
            "Trendyol Yemek, Yemeksepeti ve GetirYemek sipariş kutusu / stok entegrasyonu",
            "Entegrasyon"),

        new(LicenseModuleCodes.LabelDesigner,
            "Etiket & Barkod Tasarımı",
            "Özelleştirilebilir etiket şablonları ve toplu basım",
            "Donanım"),

        new(LicenseModuleCodes.Scale,
            "Barkodlu Terazi",
            "Terazi barkodu (PLU) çözümleme ve tartılı satış",
            "Donanım",
            Grandfathered: true),

        new(LicenseModuleCodes.MultiUser,
            "Çok Kullanıcı & Yetkilendirme",
            "Sınırsız kullanıcı ve rol yönetimi (çekirdek: 2 kullanıcı)",
            "Sistem",
            Grandfathered: true),

        new(LicenseModuleCodes.DataTransfer,
            "Excel İçe / Dışa Aktarım",
            "Ürün ve cari Excel import/export",
            "Sistem",
            Grandfathered: true),

        new(LicenseModuleCodes.ReportsPro,
            "Gelişmiş Rapor & Analiz",
            "Detaylı satış, stok ve kâr raporları",
            "Rapor",
            Grandfathered: true),

        new(LicenseModuleCodes.Restaurant,
            "Restoran / Adisyon",
            "Masa, adisyon ve restoran sipariş yönetimi",
            "Dikey çözüm"),
    ];
}
