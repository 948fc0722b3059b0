/*
 * Wraps one DesignField as a bindable object for the designer canvas and property panel: the
 * constructor copies the model's values in, and ToModel builds a new DesignField from them. When
 * SetField reports a change, a setter also raises notifications for every derived property that
 * depends on it, through NotifyLayout for geometry, NotifyFitSize for text fitting and
 * RefreshPreviews for kind, content and previews. Layout boxes, line endpoints, hit areas, preview
 * text and barcode bitmaps are computed on each read. The image preview is the exception: it is
 * loaded into a field by ReloadImagePreview.
 */
using BridaVex.Shared.Models;
using BridaVex.Shared.Services;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BridaVex.LabelDesigner.ViewModels;

public sealed class DesignFieldViewModel : Shared.ViewModels.ViewModelBase
{
    private string _key;
    private string? _label;
    private string? _staticText;
    private double _x;
    private double _y;
    private double _width;
    private double _height;
    private double _fontSize;
    private string _fontFamily = "Segoe UI";
    private bool _bold;
    private bool _visible;
    private string? _sampleValue;
    private DesignFieldKind _kind;
    private BarcodeSymbology _symbology;
    private string? _imagePath;
    private double _strokeThickness;
    private string? _strokeColor;
    private string? _fillColor;
    /// <summary>
    /// The only derived value kept in a field. It changes only when ReloadImagePreview runs.
    /// </summary>
    private ImageSource? _imagePreview;
    private DesignTextAlign _textAlign;
    private double _rotation;
    private int _zIndex;
    /// <summary>
    /// Canvas selection state only; ToModel does not write it back to the model.
    /// </summary>
    private bool _isSelected;
    private bool _responsive;

    public DesignFieldViewModel(DesignField field, string? sampleValue = null)
    {
        _key = field.Key;
        _label = field.Label;
        _staticText = field.StaticText;
        _x = field.X;
        _y = field.Y;
        _width = field.Width;
        _height = field.Height;
        _fontSize = field.FontSize;
        _bold = field.Bold;
        _visible = field.Visible;
        _sampleValue = sampleValue;
        _kind = field.Kind;
        // A Text field whose key is a barcode key or an image-path key is promoted to Barcode or
        // Image here, so a model that set only the key still shows as the right kind. The barcode
        // check is made first.
        if (_kind == DesignFieldKind.Text && DesignDataKeys.IsBarcodeKey(field.Key))
            _kind = DesignFieldKind.Barcode;
        else if (_kind == DesignFieldKind.Text && DesignDataKeys.IsImagePathKey(field.Key))
            _kind = DesignFieldKind.Image;
        _symbology = field.Symbology;
        _imagePath = field.ImagePath;
        // A zero or negative thickness from the model becomes 1, while the StrokeThickness setter
        // raises low values only to 0.5.
        _strokeThickness = field.StrokeThickness <= 0 ? 1 : field.StrokeThickness;
        _strokeColor = field.StrokeColor;
        _fillColor = field.FillColor;
        _fontFamily = string.IsNullOrWhiteSpace(field.FontFamily) ? "Segoe UI" : field.FontFamily!;
        _textAlign = field.TextAlign;
        _rotation = field.Rotation;
        _zIndex = field.ZIndex;
        _responsive = field.Responsive;
        // Runs after Width and Height are set, because the preview is decoded at the field's size.
        ReloadImagePreview();
    }

    public string Key
    {
        get => _key;
        set
        {
            // Null becomes an empty key, which IsDataBound reads as unbound.
            var v = value ?? "";
            if (!SetField(ref _key, v))
                return;
            // A barcode or image data key also switches Kind, and the Kind setter refreshes
            // previews on its own. Changing to an ordinary key leaves Kind as it is.
            if (DesignDataKeys.IsBarcodeKey(v))
                Kind = DesignFieldKind.Barcode;
            else if (DesignDataKeys.IsImagePathKey(v))
                Kind = DesignFieldKind.Image;
            OnPropertyChanged(nameof(IsDataBound));
            OnPropertyChanged(nameof(IsFreeText));
            OnPropertyChanged(nameof(ContentSourceLabel));
            OnPropertyChanged(nameof(IsContentObject));
            RefreshPreviews();
        }
    }

    public string? Label
    {
        get => _label;
        set
        {
            if (SetField(ref _label, value))
                RefreshPreviews();
        }
    }

    public string? StaticText
    {
        get => _staticText;
        set
        {
            if (SetField(ref _staticText, value))
                RefreshPreviews();
        }
    }

    /// <summary>X pozisyonu (negatif genişlik için sol köşe).</summary>
    public double LayoutX => IsLineField ? Math.Min(X, X + Width) : X;

    /// <summary>Y pozisyonu (negatif yükseklik için üst köşe).</summary>
    public double LayoutY => IsLineField ? Math.Min(Y, Y + Height) : Y;

    /// <summary>WPF Canvas/Border için pozitif genişlik.</summary>
    public double LayoutWidth => Math.Max(2, Math.Abs(Width));

    /// <summary>WPF Canvas/Border için pozitif yükseklik.</summary>
    public double LayoutHeight => Math.Max(2, Math.Abs(Height));

    /// <summary>
    /// Leaves a 4-unit horizontal and 2-unit vertical margin inside the layout box, with a floor of
    /// 1. For example, a Width of -30 gives LayoutWidth 30 and ContentWidth 26.
    /// </summary>
    public double ContentWidth => Math.Max(1, LayoutWidth - 4);

    public double ContentHeight => Math.Max(1, LayoutHeight - 2);

    /// <summary>
    /// Line endpoints are given relative to the layout box. With X=10 and Width=-30, LayoutX is
    /// -20, so X1=30 and X2=0 and the line runs right to left. Other fields run from corner to
    /// corner of the box.
    /// </summary>
    public double LineX1 => IsLineField ? X - LayoutX : 0;

    public double LineY1 => IsLineField ? Y - LayoutY : 0;

    public double LineX2 => IsLineField ? X + Width - LayoutX : LayoutWidth;

    public double LineY2 => IsLineField ? Y + Height - LayoutY : LayoutHeight;

    public double X
    {
        get => _x;
        set
        {
            if (!SetField(ref _x, value))
                return;
            // A move changes only geometry, so unlike Width and Height it does not refresh
            // previews.
            NotifyLayout();
        }
    }

    public double Y
    {
        get => _y;
        set
        {
            if (!SetField(ref _y, value))
                return;
            NotifyLayout();
        }
    }

    public double Width
    {
        get => _width;
        set
        {
            if (!SetField(ref _width, value))
                return;
            // Size feeds the barcode bitmap size, the image decode size and text fitting, so
            // previews refresh before the layout notifications.
            RefreshPreviews();
            NotifyLayout();
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            if (!SetField(ref _height, value))
                return;
            RefreshPreviews();
            NotifyLayout();
        }
    }

    public double FontSize
    {
        get => _fontSize;
        set
        {
            // Clamped to 6–500 before comparison, so setting 2 stores 6.
            var v = FontSizeHelper.Clamp(value);
            if (!SetField(ref _fontSize, v))
                return;
            OnPropertyChanged(nameof(FontSizeText));
            NotifyFitSize();
        }
    }

    /// <summary>Metin kutusu — Word tarzı boyut yazısı.</summary>
    public string FontSizeText
    {
        get => FontSizeHelper.Format(FontSize);
        set
        {
            // Text that fails to parse is ignored and the current size stays.
            if (FontSizeHelper.TryParse(value, out var v))
                FontSize = v;
        }
    }

    public string FontFamilyName
    {
        get => _fontFamily;
        set
        {
            // A blank name falls back to Segoe UI, as in the constructor.
            if (SetField(ref _fontFamily, string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value!))
                NotifyFitSize();
        }
    }

    public DesignTextAlign TextAlign
    {
        get => _textAlign;
        set
        {
            if (!SetField(ref _textAlign, value))
                return;
            OnPropertyChanged(nameof(TextAlignmentWpf));
        }
    }

    /// <summary>
    /// Any alignment other than Center or Right renders left-aligned.
    /// </summary>
    public System.Windows.TextAlignment TextAlignmentWpf => TextAlign switch
    {
        DesignTextAlign.Center => System.Windows.TextAlignment.Center,
        DesignTextAlign.Right => System.Windows.TextAlignment.Right,
        _ => System.Windows.TextAlignment.Left
    };

    public double Rotation
    {
        get => _rotation;
        // Rotation and ZIndex raise only their own change, since no derived property here reads
        // them.
        set => SetField(ref _rotation, value);
    }

    public int ZIndex
    {
        get => _zIndex;
        set => SetField(ref _zIndex, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetField(ref _isSelected, value))
                return;
            OnPropertyChanged(nameof(SelectionBrush));
        }
    }

    /// <summary>
    /// Selected fields get the amber brush and others the blue one. A new brush is built on every
    /// read.
    /// </summary>
    public Brush SelectionBrush => IsSelected
        ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
        : new SolidColorBrush(Color.FromRgb(59, 130, 246));

    public bool Bold
    {
        get => _bold;
        set
        {
            if (SetField(ref _bold, value))
                NotifyFitSize();
        }
    }

    public bool Visible
    {
        get => _visible;
        set => SetField(ref _visible, value);
    }

    /// <summary>Tuval üzerinde kutuya sığacak şekilde otomatik küçült.</summary>
    public bool Responsive
    {
        get => _responsive;
        set
        {
            if (!SetField(ref _responsive, value))
                return;
            // Fitting depends on this flag, so the fitted size, trimming and ShouldFitToBox are
            // raised again.
            NotifyFitSize();
            OnPropertyChanged(nameof(TextWrappingWpf));
            OnPropertyChanged(nameof(TextTrimmingWpf));
            OnPropertyChanged(nameof(ShouldFitToBox));
        }
    }

    /// <summary>Canvas’ta gösterilecek punto (sığdırılmış).</summary>
    public double DisplayFontSize
    {
        get
        {
            // Without fitting, the chosen size is used as it is. Otherwise TextFitHelper sizes
            // PreviewText to the whole layout box, starting from FontSize, with 5 passed as its
            // last argument.
            if (!ShouldFitToBox)
                return FontSize;
            return TextFitHelper.FitBoxFontSize(
                PreviewText,
                LayoutWidth,
                LayoutHeight,
                FontSize,
                FontFamilyName,
                Bold,
                5);
        }
    }

    /// <summary>Metin, kutuyla ölçülecek mi? Bazı veri anahtarlarında Responsive=false iken bile açık.</summary>
    public bool ShouldFitToBox =>
        Responsive || DesignDataKeys.PrefersResponsive(Key);

    /// <summary>
    /// Text always wraps; only the trimming depends on fitting.
    /// </summary>
    public System.Windows.TextWrapping TextWrappingWpf => System.Windows.TextWrapping.Wrap;

    public System.Windows.TextTrimming TextTrimmingWpf =>
        ShouldFitToBox
            ? System.Windows.TextTrimming.CharacterEllipsis
            : System.Windows.TextTrimming.None;

    /// <summary>
    /// Only plain text fields offer Responsive. Barcodes, shapes and images do not.
    /// </summary>
    public bool CanUseResponsive => IsTextField;

    public DesignFieldKind Kind
    {
        get => _kind;
        set
        {
            if (!SetField(ref _kind, value))
                return;
            RefreshPreviews();
        }
    }

    public BarcodeSymbology Symbology
    {
        get => _symbology;
        set
        {
            if (!SetField(ref _symbology, value))
                return;
            RefreshPreviews();
        }
    }

    public string? ImagePath
    {
        get => _imagePath;
        set
        {
            if (!SetField(ref _imagePath, value))
                return;
            ReloadImagePreview();
            RefreshPreviews();
        }
    }

    public double StrokeThickness
    {
        get => _strokeThickness;
        // Values below 0.5 are raised to 0.5, so 0 stores 0.5.
        set => SetField(ref _strokeThickness, Math.Max(0.5, value));
    }

    public string? StrokeColor
    {
        get => _strokeColor;
        set
        {
            if (!SetField(ref _strokeColor, value))
                return;
            OnPropertyChanged(nameof(StrokeBrush));
        }
    }

    public string? FillColor
    {
        get => _fillColor;
        set
        {
            if (!SetField(ref _fillColor, value))
                return;
            OnPropertyChanged(nameof(FillBrush));
            OnPropertyChanged(nameof(HasFill));
        }
    }

    public Brush StrokeBrush => DesignColor.ToBrush(StrokeColor, Brushes.Black);

    public Brush FillBrush
    {
        // A blank fill gives a transparent brush, so empty shapes show only their outline.
        get => !string.IsNullOrWhiteSpace(FillColor) ? DesignColor.ToBrush(FillColor, Brushes.Black) : Brushes.Transparent;
    }

    public bool HasFill => !string.IsNullOrWhiteSpace(FillColor);

    public string? SampleValue
    {
        get => _sampleValue;
        set
        {
            if (!SetField(ref _sampleValue, value))
                return;
            RefreshPreviews();
        }
    }

    /// <summary>
    /// Checking the key as well as the kind makes a Text field with a barcode key count as a
    /// barcode, which also removes it from IsTextField.
    /// </summary>
    public bool IsBarcodeField => Kind == DesignFieldKind.Barcode || DesignDataKeys.IsBarcodeKey(Key);

    public bool IsBarcodeScanZone => IsBarcodeField;

    public bool IsRectangleField => Kind == DesignFieldKind.Rectangle;

    public bool IsEllipseField => Kind == DesignFieldKind.Ellipse;

    public bool IsLineField => Kind == DesignFieldKind.Line;

    public bool IsShapeField => IsRectangleField || IsEllipseField || IsLineField;

    public bool IsImageField => Kind == DesignFieldKind.Image;

    public bool IsTextField => Kind == DesignFieldKind.Text && !IsBarcodeField;

    public bool IsContentObject => IsTextField || IsBarcodeField;

    /// <summary>Sabit metin mi, veri alanına bağlı mı?</summary>
    public bool IsDataBound
    {
        get => !string.IsNullOrWhiteSpace(Key);
        set
        {
            if (value == IsDataBound)
                return;
            // Unbinding keeps the visible text. If there is no static text, the sample value is
            // copied in, else the label, else "Metin". Then the key and sample are cleared.
            if (!value)
            {
                if (string.IsNullOrWhiteSpace(StaticText))
                    StaticText = string.IsNullOrWhiteSpace(SampleValue)
                        ? (string.IsNullOrWhiteSpace(Label) ? "Metin" : Label)
                        : SampleValue;
                Key = "";
                SampleValue = null;
            }
            OnPropertyChanged(nameof(IsDataBound));
            OnPropertyChanged(nameof(IsFreeText));
            OnPropertyChanged(nameof(ContentSourceLabel));
            RefreshPreviews();
        }
    }

    public bool IsFreeText
    {
        // Shapes and images are never free text, even without a key. Setting false does nothing,
        // and setting true unbinds the field.
        get => IsContentObject && !IsDataBound;
        set
        {
            if (value)
                IsDataBound = false;
        }
    }

    public string ContentSourceLabel => !IsDataBound
        ? "Serbest metin"
        : (!string.IsNullOrWhiteSpace(Key)
            ? DesignDataKeys.LabelForKey(Key)
            : "Veri alanı");

    /// <summary>
    /// The rectangle label depends on whether it has a fill, and Text fields report bound or free
    /// from their key.
    /// </summary>
    public string KindLabel => Kind switch
    {
        DesignFieldKind.Barcode => "Barkod",
        DesignFieldKind.Rectangle => HasFill ? "Dolgu dikdörtgen" : "Çerçeve",
        DesignFieldKind.Ellipse => "Elips",
        DesignFieldKind.Line => "Çizgi",
        DesignFieldKind.Image => "Görsel",
        _ => IsDataBound ? "Veri alanı" : "Serbest metin"
    };

    public string PreviewText
    {
        get
        {
            // Shapes show no text. A bound field prefers its sample value, then its static text,
            // then its label in brackets: with the label Weight and neither of the others set, it
            // shows [Weight]. A free field shows its static text, then its label, then "Metin".
            if (IsShapeField)
                return "";
            if (IsDataBound)
            {
                if (!string.IsNullOrWhiteSpace(SampleValue))
                    return SampleValue!;
                if (!string.IsNullOrWhiteSpace(StaticText))
                    return StaticText!;
                return $"[{Label}]";
            }

            if (!string.IsNullOrWhiteSpace(StaticText))
                return StaticText!;
            if (!string.IsNullOrWhiteSpace(Label))
                return Label!;
            return "Metin";
        }
    }

    public ImageSource? BarcodePreview
    {
        get
        {
            if (!IsBarcodeField)
                return null;
            try
            {
                // The bitmap ignores the sign of Width and Height and is at least 40×24, so a 30
                // by -10 field renders at 40×24.
                var w = (int)Math.Max(40, Math.Abs(Width));
                var h = (int)Math.Max(24, Math.Abs(Height));
                var val = PreviewText;
                var sym = Symbology;
                // Auto is resolved by TemplateRenderService.ResolveSymbology from a temporary
                // field that carries only the key and kind, together with the preview text.
                if (sym == BarcodeSymbology.Auto)
                {
                    var barcodeField = new DesignField
                    {
                        Key = Key,
                        Symbology = Symbology,
                        Kind = DesignFieldKind.Barcode
                    };
                    sym = TemplateRenderService.ResolveSymbology(barcodeField, val);
                }
                // Every other symbology, including any Auto could resolve to outside EAN-13 and
                // QR, is encoded as Code 128.
                return sym switch
                {
                    BarcodeSymbology.Ean13 => Shared.Services.Ean13Encoder.ToBitmapSource(val, w, h),
                    BarcodeSymbology.Qr => Shared.Services.QrEncoder.ToBitmapSource(val, w, h),
                    _ => Shared.Services.Code128Encoder.ToBitmapSource(val, w, h)
                };
            }
            catch
            {
                // An exception from any encoder gives no preview instead of propagating into the
                // binding.
                return null;
            }
        }
    }

    public ImageSource? ImagePreview => _imagePreview;

    /// <summary>Tuvalde sürüklenebilir alan (çizgi dikey/yatay olsa da).</summary>
    public double HitX => IsLineField ? Math.Min(X, X + Width) : X;

    public double HitY => IsLineField ? Math.Min(Y, Y + Height) : Y;

    /// <summary>
    /// Line fields get at least an 8-unit grab area in each direction, so a line with zero width or
    /// height can still be dragged. Other fields use their absolute size with no minimum.
    /// </summary>
    public double HitW => IsLineField ? Math.Max(8, Math.Abs(Width)) : Math.Abs(Width);

    public double HitH => IsLineField ? Math.Max(8, Math.Abs(Height)) : Math.Abs(Height);

    /// <summary>
    /// Raises every property derived from X, Y, Width and Height. A new geometry-based property has
    /// to be added here, or its bindings will not update.
    /// </summary>
    private void NotifyLayout()
    {
        OnPropertyChanged(nameof(LayoutX));
        OnPropertyChanged(nameof(LayoutY));
        OnPropertyChanged(nameof(LayoutWidth));
        OnPropertyChanged(nameof(LayoutHeight));
        OnPropertyChanged(nameof(LineX1));
        OnPropertyChanged(nameof(LineY1));
        OnPropertyChanged(nameof(LineX2));
        OnPropertyChanged(nameof(LineY2));
        OnPropertyChanged(nameof(HitX));
        OnPropertyChanged(nameof(HitY));
        OnPropertyChanged(nameof(HitW));
        OnPropertyChanged(nameof(HitH));
    }

    private void ReloadImagePreview()
    {
        // Clearing first means a path that no longer resolves shows no image rather than the
        // previous one. Decoding uses the absolute field size, at least 1.
        _imagePreview = null;
        var path = ResolveImagePath();
        if (string.IsNullOrWhiteSpace(path))
            return;
        _imagePreview = DesignAssetResolver.LoadImageSource(
            path,
            Math.Max(1, Math.Abs(Width)),
            Math.Max(1, Math.Abs(Height)));
    }

    private string? ResolveImagePath()
    {
        // An existing ImagePath file wins. Otherwise a sample value that names an existing file is
        // used, so a data-bound image field can preview from its sample.
        if (!string.IsNullOrWhiteSpace(_imagePath) && System.IO.File.Exists(_imagePath))
            return _imagePath;
        if (!string.IsNullOrWhiteSpace(_sampleValue) && System.IO.File.Exists(_sampleValue))
            return _sampleValue;
        return null;
    }

    private void RefreshPreviews()
    {
        // Only image fields reload the bitmap here. The rest raises the kind flags, text, barcode,
        // brushes, fit and layout again, so a change of kind or content reaches every dependent
        // binding.
        if (IsImageField)
            ReloadImagePreview();
        OnPropertyChanged(nameof(IsBarcodeField));
        OnPropertyChanged(nameof(IsRectangleField));
        OnPropertyChanged(nameof(IsEllipseField));
        OnPropertyChanged(nameof(IsLineField));
        OnPropertyChanged(nameof(IsShapeField));
        OnPropertyChanged(nameof(IsImageField));
        OnPropertyChanged(nameof(IsTextField));
        OnPropertyChanged(nameof(IsContentObject));
        OnPropertyChanged(nameof(IsDataBound));
        OnPropertyChanged(nameof(IsFreeText));
        OnPropertyChanged(nameof(ContentSourceLabel));
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(PreviewText));
        NotifyFitSize();
        OnPropertyChanged(nameof(BarcodePreview));
        OnPropertyChanged(nameof(ImagePreview));
        OnPropertyChanged(nameof(StrokeBrush));
        OnPropertyChanged(nameof(FillBrush));
        OnPropertyChanged(nameof(HasFill));
        NotifyFitSize();
        NotifyLayout();
    }

    private void NotifyFitSize()
    {
        // Raised when the text, font, bold or fit flag changes, because all of these affect the
        // fitted display size.
        OnPropertyChanged(nameof(DisplayFontSize));
        OnPropertyChanged(nameof(ShouldFitToBox));
        OnPropertyChanged(nameof(TextTrimmingWpf));
        OnPropertyChanged(nameof(ContentWidth));
        OnPropertyChanged(nameof(ContentHeight));
    }

    /// <summary>
    /// Builds a new model from the current values. The sample value, selection and preview cache
    /// are not stored, and a Kind promoted from the key is saved as that kind.
    /// </summary>
    public DesignField ToModel() => new()
    {
        Key = Key,
        Label = Label,
        StaticText = StaticText,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        FontSize = FontSize,
        FontFamily = FontFamilyName,
        Bold = Bold,
        TextAlign = TextAlign,
        Rotation = Rotation,
        ZIndex = ZIndex,
        Visible = Visible,
        Kind = Kind,
        Symbology = Symbology,
        ImagePath = ImagePath,
        StrokeThickness = StrokeThickness,
        StrokeColor = StrokeColor,
        FillColor = FillColor,
        Responsive = Responsive
    };
}
