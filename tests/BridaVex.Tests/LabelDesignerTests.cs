/*
 * Exercises the label designer's services against local resources. Templates are written to and
 * read from a per-user design folder, rendered to ZPL and TSPL in printer dots, and sent raw over
 * a loopback TCP socket. They are also checked against compliance profiles, kept in an undo
 * history, and printed with options resolved from printer profiles. SampleTemplate supplies one
 * fixed 50×30 mm template and Data the values for its three keys, so the expected printer strings
 * and issue lists below all follow from those two. The second class runs against the shared
 * fixture's API server and reuses SampleTemplate for its catalog test.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using BridaVex.LabelDesigner.Services;
using BridaVex.Shared.Compliance;
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;

namespace BridaVex.Tests;

/// <summary>
/// SampleTemplate is internal static so LabelDesignerApiTests can build the same template for the
/// catalog test.
/// </summary>
public sealed class LabelDesignerTests
{
    /// <summary>A 50×30 mm label with a text, an EAN-13 barcode and a QR field.</summary>
    internal static DesignTemplate SampleTemplate(string name = "Test") => new()
    {
        Id = Guid.NewGuid().ToString("N")[..8],
        Type = DesignTemplateType.Shelf,
        Name = name,
        WidthMm = 50,
        HeightMm = 30,
        ComplianceProfile = ComplianceProfile.TradePrice,
        Fields =
        [
            new DesignField { Key = "item.name", X = 96, Y = 10, Width = 150, Height = 20, FontSize = 12, Bold = true },
            new DesignField { Key = "item.barcode", Kind = DesignFieldKind.Barcode, X = 10, Y = 40, Width = 150, Height = 40, ZIndex = 1 },
            new DesignField { Key = "item.qr", Kind = DesignFieldKind.Barcode, X = 160, Y = 40, Width = 60, Height = 60, ZIndex = 2 }
        ]
    };

    /// <summary>
    /// Keys match SampleTemplate's fields exactly. The barcode value carries a valid EAN-13 check
    /// digit, which is why the renderers choose EAN-13 for it below.
    /// </summary>
    private static readonly Dictionary<string, string> Data = new()
    {
        ["item.name"] = "Beyaz peynir", ["item.barcode"] = "8690000000012", ["item.qr"] = "PEY001"
    };

    [Fact]
    public void Template_is_saved_listed_and_loaded_back()
    {
        // ApplicationData follows XDG_CONFIG_HOME here, so the designer folder lands in a temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "bridavex-label-" + Guid.NewGuid().ToString("N")));
        var template = SampleTemplate("Raf testi");
        // SanitizeFileName turns "raf/testi" into "raf_testi.kpr", as the listing check shows: the
        // slash is replaced and the extension added, so the file stays inside the shelf folder.
        var path = Path.Combine(DesignFolderService.FolderFor(DesignTemplateType.Shelf), DesignFolderService.SanitizeFileName("raf/testi"));
        DesignFolderService.Save(path, template);

        var listed = DesignFolderService.List(DesignTemplateType.Shelf);
        // DisplayName comes from the template's Name, not from the file name.
        Assert.Contains(listed, e => e.FileName == "raf_testi.kpr" && e.DisplayName == "Raf testi" && e.FullPath == path);
        // Nothing in this test saves into the price folder, yet a fresh config folder already
        // lists varsayilan.kpr for that type.
        Assert.Contains(DesignFolderService.List(DesignTemplateType.Price), e => e.FileName == "varsayilan.kpr");

        var loaded = DesignFolderService.Load(path)!;
        Assert.Equal(template.Id, loaded.Id);
        Assert.Equal(ComplianceProfile.TradePrice, loaded.ComplianceProfile);
        // Field kinds survive the round trip; the first field never set Kind, so Text is its
        // default.
        Assert.Equal([DesignFieldKind.Text, DesignFieldKind.Barcode, DesignFieldKind.Barcode], loaded.Fields.Select(f => f.Kind));
        // The kind is written as its name in quotes, not as a number.
        Assert.Contains("\"Barcode\"", File.ReadAllText(path));
    }

    [Fact]
    public void Zpl_and_tspl_hold_text_barcode_and_qr_in_printer_dots()
    {
        var template = SampleTemplate();
        // The last two arguments are dpi and copies. At 203 dpi, 50 mm is 50/25.4×203 ≈ 399.6,
        // rounded to ^PW400, and 30 mm is ≈ 239.8, rounded to ^LL240.
        var zpl = TemplateRenderService.ToZpl(template, Data, 203, 2);
        Assert.StartsWith("^XA\n^CI28\n^PW400\n^LL240\n", zpl);
        // Designer units scale by dpi/96: X 96 → 203, Y 10 → 21.1 → 21, width 150 → 317.2 → 317,
        // font size 12 → 25.4 → 25.
        Assert.Contains("^FO203,21^A0N,25,25^FB317,1,0,L,0^FH^FDBeyaz peynir^FS", zpl);
        // The barcode field at (10, 40) with height 40 maps to 21, 85 and a height of 85 dots; its
        // value passes the check digit, so the EAN-13 command ^BE is used.
        Assert.Contains("^FO21,85^BY2^BEN,85,N,N^FD8690000000012^FS", zpl);
        // The QR field's X of 160 gives 160×203/96 ≈ 338 dots.
        Assert.Contains("^FO338,85^BQN,2,4^FH^FDQA,PEY001^FS", zpl);
        // ^PQ carries the copy count of 2.
        Assert.EndsWith("^PQ2\n^XZ\n", zpl);

        var tspl = TemplateRenderService.ToTspl(template, Data, 203, 2);
        // TSPL states the label size in millimetres, while positions stay in dots as in the ZPL.
        Assert.StartsWith("SIZE 50 mm,30 mm\n", tspl);
        Assert.Contains("TEXT 203,21,\"0\",0,9,9,1,\"Beyaz peynir\"", tspl);
        Assert.Contains("BARCODE 21,85,\"EAN13\",85,0,0,2,2,\"8690000000012\"", tspl);
        Assert.Contains("QRCODE 338,85,L,4,A,0,\"PEY001\"", tspl);
        // PRINT 1,2 prints one set of 2 copies.
        Assert.EndsWith("PRINT 1,2\n", tspl);

        // A 13-digit code with a wrong check digit is not EAN-13: it goes out as Code 128.
        var badCheck = new Dictionary<string, string>(Data) { ["item.barcode"] = "8690000000017" };
        Assert.Contains("^BC", TemplateRenderService.ToZpl(template, badCheck, 203, 1));
        // Over the first 12 digits, weights 1 and 3 alternate from the left: 8+18+9+3 = 38, so the
        // check digit must be 10−8 = 2. A value ending in 7 fails, and ResolveSymbology falls back
        // to Code 128 for the field.
        Assert.Equal(BarcodeSymbology.Code128, TemplateRenderService.ResolveSymbology(template.Fields[1], "8690000000017"));
    }

    [Fact]
    public async Task Raw_printing_sends_the_label_text_to_the_printer_port()
    {
        var template = SampleTemplate();
        // Each mode is rendered at 300 dpi with 3 copies to match the options given to Print, so
        // the bytes on the wire must equal the renderer output exactly.
        foreach (var (mode, expected) in new[] { ("raw", TemplateRenderService.ToZpl(template, Data, 300, 3)), ("tspl", TemplateRenderService.ToTspl(template, Data, 300, 3)) })
        {
            // Port 0 lets the OS pick a free loopback port, read back from LocalEndpoint below.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var reader = new StreamReader(client.GetStream());
                // ReadToEndAsync completes only when the sender closes the connection, so a match
                // also shows that Print closes its socket.
                return await reader.ReadToEndAsync();
            });
            // OutputMode "raw" must yield the ZPL text and "tspl" the TSPL text, per the expected
            // pairs above.
            var options = new LabelPrintOptions { OutputMode = mode, RawHost = "127.0.0.1", RawPort = ((IPEndPoint)listener.LocalEndpoint).Port, PrintDpi = 300, Copies = 3 };
            Assert.True(TemplateRenderService.Print(template, Data, "Test", options));
            // The 10-second bound stops the test from hanging if no connection or end of stream
            // arrives.
            Assert.Equal(expected, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }

    [Fact]
    public void Compliance_reports_missing_fields_and_empty_values()
    {
        var template = SampleTemplate();
        var check = ComplianceValidator.ValidateTemplate(template);
        // SampleTemplate has no price, unit price or origin field, so the TradePrice profile
        // reports them as errors in this order.
        Assert.Equal(["item.price", "item.unitPrice", "item.origin"], check.Errors.Select(i => i.FieldKey));
        Assert.Equal(["item.netContent", "label.date"], check.Warnings.Select(i => i.FieldKey));
        // FormatSummary(2) shows the first two of the five issues, then counts the rest: 5 − 2 =
        // 3.
        Assert.StartsWith("• Hata: Satış fiyatı", check.FormatSummary(2));
        Assert.EndsWith("… ve 3 madde daha", check.FormatSummary(2));

        // The factory builds a 70×40 mm TradePrice shelf template that already holds every field
        // the profile checks.
        var made = ComplianceTemplateFactory.Create(ComplianceProfile.TradePrice, DesignTemplateType.Shelf, 70, 40);
        Assert.Empty(ComplianceValidator.ValidateTemplate(made).Issues);
        // ValidatePrint checks values rather than fields: item.origin is absent from the data, so
        // it is reported as empty, prefixed with the display name passed last.
        var printCheck = ComplianceValidator.ValidatePrint(made, new Dictionary<string, string> { ["item.name"] = "Elma", ["item.price"] = "10,00 ₺", ["item.unitPrice"] = "10,00 ₺/kg" }, "Elma");
        Assert.Equal("Elma: Menşei / üretim yeri değeri boş", Assert.Single(printCheck.Errors).Message);
        // The remaining gaps count only as warnings, three of them here.
        Assert.Equal(3, printCheck.Warnings.Count());
    }

    [Fact]
    public void History_undoes_and_redoes_whole_templates()
    {
        // DesignerHistory keeps whole template snapshots; Undo and Redo take the current template,
        // which is why Redo(first) can return "iki".
        var history = new DesignerHistory();
        var first = SampleTemplate("bir");
        var second = SampleTemplate("iki");
        history.Push(first);
        Assert.Equal("bir", history.Undo(second)!.Name);
        Assert.Equal("iki", history.Redo(first)!.Name);
        Assert.True(history.CanUndo);
        // A new push after an undo empties the redo side.
        history.Push(second);
        Assert.False(history.CanRedo);
        // 100 more pushes still give only 80 undo steps, so the history is capped at 80 entries.
        for (var i = 0; i < 100; i++)
            history.Push(first);
        var steps = 0;
        while (history.Undo(first) != null)
            steps++;
        Assert.Equal(80, steps);
    }

    [Fact]
    public void Print_options_follow_the_templates_printer_profile()
    {
        var settings = new AppSettings
        {
            DefaultPrinterId = "a",
            Printers =
            [
                new PrinterProfile { Id = "a", Name = "Ofis", DeviceName = "Ofis yazıcısı", OutputMode = "png", PrintDpi = 0 },
                new PrinterProfile { Id = "b", Name = "Zebra", OutputMode = "raw", PrintDpi = 300, RawHost = "10.0.0.5", RawPort = 0 }
            ]
        };
        // Find matches id "B" to profile "b" regardless of case. RawPort 0 becomes 9100, the
        // explicit copy count 4 is kept, and a raw profile carries no printer name.
        var raw = PrintOptionsResolver.ToOptions(PrintOptionsResolver.Find(settings, "B"), settings, 4, false);
        Assert.Equal(("raw", 300, "10.0.0.5", 9100, 4, null), (raw.OutputMode, raw.PrintDpi, raw.RawHost, raw.RawPort, raw.Copies, raw.PrinterName));
        // An unknown id falls back to the default printer "a", whose PrintDpi of 0 becomes 203.
        var fallback = PrintOptionsResolver.ToOptions(PrintOptionsResolver.Find(settings, "gone"), settings);
        Assert.Equal(("png", 203, "Ofis yazıcısı"), (fallback.OutputMode, fallback.PrintDpi, fallback.PrinterName));

        // Settings without a Printers list are the flat form; EnsureMigrated turns them into one
        // profile with id "default" and copies the output mode and raw host into it.
        var flat = new AppSettings { PrinterName = "", OutputMode = "raw", RawHost = "10.0.0.9" };
        PrintOptionsResolver.EnsureMigrated(flat);
        Assert.Equal(("default", "raw", "10.0.0.9"), (flat.DefaultPrinterId, flat.Printers[0].OutputMode, flat.Printers[0].RawHost));
    }

    [Fact]
    public void Unit_price_is_per_kg_litre_or_piece()
    {
        // Grams are converted to kilograms: 40 for 500 g is 40 / 0.5 = 80 per kg, formatted with a
        // decimal comma.
        Assert.Equal("80,00 ₺/kg", UnitPriceCalculator.ComputeFormatted(40, "500 g", "Adet"));
        // Millilitres become litres: 30 / 0.33 = 90.909…, rounded to 90,91 per L.
        Assert.Equal("90,91 ₺/L", UnitPriceCalculator.ComputeFormatted(30, "330 ml", "Adet"));
        // Without a net content there is no unit price, only a dash.
        Assert.Equal("—", UnitPriceCalculator.ComputeFormatted(15, null, "Adet"));
    }
}

/// <summary>
/// Being in the xUnit "stub" collection, these tests don't run in parallel with the other classes
/// in it, and they share the same fixture server.
/// </summary>
[Collection("stub")]
public sealed class LabelDesignerApiTests
{
    private readonly string _baseUrl;

    public LabelDesignerApiTests(StubFixture stub)
    {
        // The fixture's settings file points at the stand-in; ApiConfig reads it.
        ApiConfig.Reload();
        // The trailing slash is trimmed so the comparison below and any URLs built from it don't
        // double it.
        _baseUrl = stub.BaseUrl.TrimEnd('/');
        Assert.Equal(_baseUrl, ApiConfig.BaseUrl);
    }

    [Fact]
    public void An_api_address_saved_in_the_designers_own_settings_comes_before_the_shared_one()
    {
        var before = AppSettingsStore.Load();
        try
        {
            // The saved address ends in a slash, which ApiConfig.BaseUrl drops.
            AppSettingsStore.Save(new AppSettings { ApiBaseUrl = _baseUrl + "/etiket/" });
            Assert.Equal(_baseUrl + "/etiket", ApiConfig.BaseUrl);
        }
        finally
        {
            // The settings file is shared across the collection, so the earlier contents are
            // written back even if the assertion fails.
            AppSettingsStore.Save(before);
        }
    }

    [Fact]
    public async Task Products_are_searched_by_page_and_category_and_become_label_data()
    {
        Assert.True((await ProductService.PingAsync()).Ok);
        Assert.Contains("Süt ürünleri", await ProductService.GetCategoriesAsync());

        var first = await ProductService.SearchAsync(new ProductSearchOptions { CategoryId = "Süt ürünleri", Limit = 1 });
        var second = await ProductService.SearchAsync(new ProductSearchOptions { CategoryId = "Süt ürünleri", Limit = 1, Page = 2 });
        // The category holds two products. With Limit 1 each page has one, so page 1 reports more
        // to come and page 2 does not.
        Assert.Equal((2, 2, true, false), (first.TotalCount, first.TotalPages, first.HasMore, second.HasMore));
        Assert.NotEqual(first.Items[0].Id, second.Items[0].Id);

        var cheese = Assert.Single((await ProductService.SearchAsync("peynir", 10)).Items);
        // ToLabelData turns a product into the key/value map that the renderers and compliance
        // checks read, taking the company fields from the settings.
        var data = ProductService.ToLabelData(cheese, new AppSettings { CompanyName = "Örnek Market" });
        Assert.Equal("Beyaz peynir", data["item.name"]);
        Assert.Equal("2700001", data["item.barcode"]);
        Assert.Equal("320,00 ₺", data["item.price"]);
        // The net content is 1 kg, so the unit price equals the price.
        Assert.Equal("320,00 ₺/kg", data["item.unitPrice"]);
        Assert.Equal("Süt ürünleri", data["item.category"]);
        Assert.Equal("Örnek Market", data["company.name"]);
        Assert.Equal("1 kg", data["item.netContent"]);
    }

    [Fact]
    public async Task Products_with_their_label_data_pass_the_print_check_and_one_without_an_origin_does_not()
    {
        var settings = new AppSettings { CompanyName = "Örnek Market", OperatorAddress = "Kadıköy, İstanbul" };
        // Builds a factory template for the profile and checks the product's label data against
        // it, the same path a print would take.
        async Task<ComplianceResult> Check(ComplianceProfile profile, string name)
        {
            var product = Assert.Single((await ProductService.SearchAsync(name, 10)).Items);
            var template = ComplianceTemplateFactory.Create(profile, DesignTemplateType.Shelf, 70, 40);
            return ComplianceValidator.ValidatePrint(template, ProductService.ToLabelData(product, settings), product.DisplayName);
        }

        Assert.Empty((await Check(ComplianceProfile.TradePrice, "Ekmek")).Errors);
        Assert.Empty((await Check(ComplianceProfile.AgriculturalFood, "peynir")).Errors);
        // Domates has no origin, so the TradePrice check fails on that field alone.
        Assert.Equal("Domates: Menşei / üretim yeri değeri boş", Assert.Single((await Check(ComplianceProfile.TradePrice, "Domates")).Errors).Message);
    }

    [Fact]
    public async Task Catalog_saves_lists_by_type_and_loads_templates()
    {
        var template = LabelDesignerTests.SampleTemplate("Katalog " + Guid.NewGuid().ToString("N")[..6]);
        // Saving the same template twice under a changed name must update its one catalog entry
        // rather than add a second, as Assert.Single below checks.
        await TemplateCatalogStore.SaveAsync(template);
        template.Name += " v2";
        await TemplateCatalogStore.SaveAsync(template);

        var entry = Assert.Single(await TemplateCatalogStore.ListAsync(DesignTemplateType.Shelf), e => e.Id == template.Id);
        Assert.Equal(template.Name, entry.Name);
        // Entries are filtered by template type, so a shelf template is not listed under Price.
        Assert.DoesNotContain(await TemplateCatalogStore.ListAsync(DesignTemplateType.Price), e => e.Id == template.Id);

        var loaded = await TemplateCatalogStore.LoadAsync(template.Id);
        // After the round trip, fields are compared by key, kind and X position.
        Assert.Equal(template.Fields.Select(f => (f.Key, f.Kind, f.X)), loaded!.Fields.Select(f => (f.Key, f.Kind, f.X)));
        // An unknown id gives null rather than an exception.
        Assert.Null(await TemplateCatalogStore.LoadAsync("yok"));
    }
}
