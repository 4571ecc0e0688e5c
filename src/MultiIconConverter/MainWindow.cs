/*
 * Loads a picture from a file dialog or a file drop, converts it to premultiplied BGRA and lets
 * the user place it in a square preview by dragging (offsets in percent) and zooming with the
 * mouse wheel. Each change to a slider, checkbox or transform goes through RefreshPreview.
 * RefreshPreview re-renders a 512-pixel main preview and one thumbnail per checked size through
 * RenderIcon. RenderIcon computes the placement from padding, zoom and offsets, then may apply
 * color keying, edge and corner fade, and sharpening for sizes up to 32. Saving renders each
 * selected size again, encodes it as PNG and passes the list with the chosen path to IcoWriter.
 * The offset, zoom, drag and eyedropper fields are the state shared between the mouse handlers and
 * the rendering code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MultiIconConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Thumbnail list shown by IconPreviewList; RefreshPreview clears and refills it each time.
    /// </summary>
    private readonly ObservableCollection<IconPreviewItem> _previews = new();
    /// <summary>
    /// Set only by a successful LoadImage, always already in Pbgra32; it stays null until then, and
    /// the render and mouse handlers check for that.
    /// </summary>
    private BitmapSource? _sourceImage;
    private string? _sourcePath;
    /// <summary>
    /// Offsets are percentages of the icon's edge length, so a placement looks the same at every
    /// size: 10 % moves a 16 px icon by 1.6 px and a 256 px icon by 25.6 px. Dragging keeps them
    /// within -200..200.
    /// </summary>
    private double _offsetXPercent;
    private double _offsetYPercent;
    /// <summary>
    /// Multiplies the fit-into-padding scale; the wheel keeps it within 10..500 and reset sets it
    /// back to 100.
    /// </summary>
    private double _zoomPercent = 100;
    /// <summary>
    /// The start point and the offsets at mouse down are kept so each move computes the total
    /// displacement from the start, not a sum of small steps.
    /// </summary>
    private bool _isDraggingPreview;
    private Point _dragStartPoint;
    private double _dragStartOffsetXPercent;
    private double _dragStartOffsetYPercent;
    /// <summary>
    /// Armed by the eyedropper button and used up by the next left click on the preview, which then
    /// samples a color instead of starting a drag.
    /// </summary>
    private bool _isPickingTransparentColor;
    /// <summary>
    /// Key color used while TransparentColorCheck is on; black is also the value the reset button
    /// restores.
    /// </summary>
    private Color _transparentColor = Colors.Black;

    public MainWindow()
    {
        InitializeComponent();
        IconPreviewList.ItemsSource = _previews;
    }

    private void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.ico|Alle Dateien|*.*"
        };

        // ShowDialog returns a nullable bool; only an explicit true means a file was chosen.
        if (dialog.ShowDialog(this) == true)
        {
            LoadImage(dialog.FileName);
        }
    }

    private void SaveIco_Click(object sender, RoutedEventArgs e)
    {
        if (_sourceImage == null)
        {
            MessageBox.Show(this, "Bitte zuerst ein Bild laden.", "Multi Icon Converter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Sizes come sorted and without duplicates from the checked size checkboxes; an empty list
        // stops before any save dialog opens.
        var selectedSizes = GetSelectedSizes();
        if (selectedSizes.Count == 0)
        {
            MessageBox.Show(this, "Bitte mindestens eine Icon-Größe auswählen.", "Multi Icon Converter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested name reuses the loaded file's base name with an .ico extension.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Icon-Datei|*.ico",
            FileName = System.IO.Path.GetFileNameWithoutExtension(_sourcePath ?? "icon") + ".ico"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Each size is rendered again with the current settings, not taken from the
            // thumbnails, and the entries keep ascending size order. An exception from rendering,
            // encoding or writing lands in the catch, so the status text changes only after a
            // successful write.
            var entries = selectedSizes
                .Select(size => new IconPngEntry(size, EncodePng(RenderIcon(size))))
                .ToList();

            IcoWriter.WriteMultiIcon(dialog.FileName, entries);
            StatusText.Text = "Gespeichert: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Speichern fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Offers Copy only for file drops, so other dragged data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped file is loaded; any others are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }

        LoadImage(files[0]);
    }

    /// <summary>
    /// Two overloads let the same refresh be wired to checkbox click events and to slider
    /// ValueChanged events.
    /// </summary>
    private void OptionsChanged(object sender, RoutedEventArgs e) => RefreshPreview();
    private void OptionsChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => RefreshPreview();

    /// <summary>
    /// The stage follows the host's size and the guide rectangle depends on the stage size. The
    /// rendered bitmaps do not depend on on-screen size, so they are not rebuilt here.
    /// </summary>
    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePreviewSurfaceSize();
        UpdatePreviewGuides();
    }

    private void ResetTransform_Click(object sender, RoutedEventArgs e)
    {
        _offsetXPercent = 0;
        _offsetYPercent = 0;
        _zoomPercent = 100;
        RefreshPreview();
    }


    /// <summary>
    /// Only arms the eyedropper; nothing is sampled until the next click on the preview.
    /// </summary>
    private void PickTransparentColor_Click(object sender, RoutedEventArgs e)
    {
        _isPickingTransparentColor = true;
        StatusText.Text = "Pipette aktiv: Farbe in der Vorschau anklicken.";
        PreviewSurface.Cursor = Cursors.Cross;
    }

    private void ResetTransparentColor_Click(object sender, RoutedEventArgs e)
    {
        _transparentColor = Colors.Black;
        UpdateTransparentColorUi();
        RefreshPreview();
    }

    private void PreviewSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_sourceImage == null)
        {
            return;
        }

        // Picking takes precedence over dragging. After one sample the mode switches off and the
        // cursor goes back to the move cursor.
        if (_isPickingTransparentColor)
        {
            PickTransparentColorFromPreview(e.GetPosition(PreviewSurface));
            _isPickingTransparentColor = false;
            PreviewSurface.Cursor = Cursors.SizeAll;
            e.Handled = true;
            return;
        }

        _isDraggingPreview = true;
        _dragStartPoint = e.GetPosition(PreviewSurface);
        _dragStartOffsetXPercent = _offsetXPercent;
        _dragStartOffsetYPercent = _offsetYPercent;
        // Capture keeps move and up events arriving while the pointer is outside the surface, so
        // the up handler can still end the drag.
        PreviewSurface.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingPreview || _sourceImage == null)
        {
            return;
        }

        var position = e.GetPosition(PreviewSurface);
        // Both axes are divided by the width because the surface is kept square; Max(1) avoids
        // dividing by zero before layout. Example: on a 400 px stage, a drag of 100 px to the
        // right adds 25 % to the starting X offset.
        var stageSize = Math.Max(1, PreviewSurface.ActualWidth);
        var deltaX = position.X - _dragStartPoint.X;
        var deltaY = position.Y - _dragStartPoint.Y;

        _offsetXPercent = Math.Clamp(_dragStartOffsetXPercent + deltaX / stageSize * 100, -200, 200);
        _offsetYPercent = Math.Clamp(_dragStartOffsetYPercent + deltaY / stageSize * 100, -200, 200);
        RefreshPreview();
        e.Handled = true;
    }

    private void PreviewSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingPreview)
        {
            return;
        }

        _isDraggingPreview = false;
        PreviewSurface.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void PreviewSurface_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_sourceImage == null)
        {
            return;
        }

        // Only the sign of the wheel delta counts, so each event moves zoom by 5 points: 100
        // becomes 105, and the value stops at 10 and 500.
        var delta = e.Delta > 0 ? 5 : -5;
        _zoomPercent = Math.Clamp(_zoomPercent + delta, 10, 500);
        RefreshPreview();
        e.Handled = true;
    }

    private void LoadImage(string path)
    {
        try
        {
            // For .ico files (matched case-insensitively) the best frame is taken; every other
            // extension goes through BitmapImage.
            BitmapSource image = System.IO.Path.GetExtension(path).Equals(".ico", StringComparison.OrdinalIgnoreCase)
                ? LoadBestIconFrame(path)
                : LoadBitmapImage(path);

            // Normalizing once lets all pixel code assume 4 premultiplied bytes per pixel. The
            // fields change only after decoding succeeds, so a failed load keeps the previous
            // image.
            _sourceImage = ConvertToPbgra32(image);
            _sourcePath = path;
            FileNameText.Text = System.IO.Path.GetFileName(path);
            DropHint.Visibility = Visibility.Collapsed;
            RefreshPreview();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Bild konnte nicht geladen werden", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static BitmapSource LoadBitmapImage(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole file during EndInit rather than on first use, and Freeze makes
        // the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static BitmapSource LoadBestIconFrame(string path)
    {
        var decoder = new IconBitmapDecoder(new Uri(path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Picks by pixel area, then by bit depth: a 256×256 frame beats 48×48, and of two 32×32
        // frames the 32 bpp one beats 8 bpp.
        var frame = decoder.Frames
            .OrderByDescending(f => f.PixelWidth * f.PixelHeight)
            .ThenByDescending(f => f.Format.BitsPerPixel)
            .FirstOrDefault();

        if (frame == null)
        {
            throw new InvalidOperationException("Die ICO-Datei enthält kein lesbares Bild.");
        }

        frame.Freeze();
        return frame;
    }

    private void RefreshPreview()
    {
        // Until the window has loaded, this returns without doing anything, so handlers raised
        // during construction do no work.
        if (!IsLoaded)
        {
            return;
        }

        PaddingText.Text = $"{PaddingSlider.Value:0} %";
        FadeText.Text = $"{FadeSlider.Value:0} %";
        CornerFadeText.Text = $"{CornerFadeSlider.Value:0} %";
        TransparencyToleranceText.Text = $"{TransparencyToleranceSlider.Value:0} %";
        // The format +0;-0;0 puts a plus sign on positive values, a minus on negative ones and no
        // sign on zero.
        OffsetXText.Text = $"X {_offsetXPercent:+0;-0;0} %";
        OffsetYText.Text = $"Y {_offsetYPercent:+0;-0;0} %";
        ZoomText.Text = $"Größe {_zoomPercent:0} %";
        UpdatePreviewSurfaceSize();
        UpdatePreviewGuides();
        UpdateTransparentColorUi();

        // Thumbnails are rebuilt from scratch, so unchecking a size removes its entry on the next
        // refresh.
        _previews.Clear();

        if (_sourceImage == null)
        {
            MainPreview.Source = null;
            UpdatePreviewGuides();
            return;
        }

        // The main preview is always rendered at 512 with all effects, whatever sizes are
        // selected, and shown scaled on the stage.
        MainPreview.Source = RenderIcon(512);

        foreach (var size in GetSelectedSizes())
        {
            _previews.Add(new IconPreviewItem(size, $"{size} × {size}", RenderIcon(size)));
        }

        StatusText.Text = $"Quelle: {_sourceImage.PixelWidth}×{_sourceImage.PixelHeight}px | X {_offsetXPercent:+0;-0;0}% / Y {_offsetYPercent:+0;-0;0}% | Größe {_zoomPercent:0}%";
        UpdatePreviewGuides();
    }

    private void UpdatePreviewSurfaceSize()
    {
        if (!IsLoaded || PreviewHost == null || PreviewSurface == null)
        {
            return;
        }

        // The stage is the largest square that fits the host less 28 px, but never below 128: a
        // 600×450 host gives 422, a 100×100 host gives 128.
        var availableSize = Math.Max(128, Math.Min(PreviewHost.ActualWidth, PreviewHost.ActualHeight) - 28);
        PreviewSurface.Width = availableSize;
        PreviewSurface.Height = availableSize;
    }

    private void UpdatePreviewGuides()
    {
        if (!IsLoaded || PreviewSurface == null || IconBoundsRect == null || PaddingBoundsRect == null)
        {
            return;
        }

        var hasImage = _sourceImage != null;
        var stageSize = Math.Max(0, Math.Min(PreviewSurface.ActualWidth, PreviewSurface.ActualHeight));

        // IconBoundsRect is always hidden here; only the padding rectangle is shown, and only with
        // an image loaded and ShowBoundsCheck checked.
        IconBoundsRect.Visibility = Visibility.Collapsed;
        PaddingBoundsRect.Visibility = hasImage && ShowBoundsCheck.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (!hasImage || stageSize <= 0)
        {
            return;
        }

        // Uses the same per-side padding percentage as RenderIcon, so the rectangle marks the area
        // the image fits at zoom 100 and zero offset. Example: a 400 px stage with 10 % padding
        // gives a 40 px margin and a 320×320 rectangle.
        var paddingMargin = stageSize * (PaddingSlider.Value / 100.0);
        Canvas.SetLeft(PaddingBoundsRect, paddingMargin);
        Canvas.SetTop(PaddingBoundsRect, paddingMargin);
        PaddingBoundsRect.Width = Math.Max(0, stageSize - paddingMargin * 2);
        PaddingBoundsRect.Height = Math.Max(0, stageSize - paddingMargin * 2);
    }

    private List<int> GetSelectedSizes()
    {
        var sizes = new List<int>();
        // Walks the window's whole visual tree. Any CheckBox whose Tag parses as an integer counts
        // as a size option, but only checkboxes present in the visual tree are found.
        foreach (var checkbox in FindVisualChildren<CheckBox>(this))
        {
            if (checkbox.Tag is string tag && int.TryParse(tag, out var size) && checkbox.IsChecked == true)
            {
                sizes.Add(size);
            }
        }

        // Sorting and Distinct mean two boxes with the same tag give one size; this order is also
        // the order of the ICO entries.
        return sizes.OrderBy(x => x).Distinct().ToList();
    }

    private BitmapSource RenderIcon(int size)
    {
        if (_sourceImage == null)
        {
            throw new InvalidOperationException("Kein Bild geladen.");
        }

        // Auto fill crops the transparent border first, so the visible content is what gets fitted
        // into the padded area. The crop is recomputed on every call.
        var source = AutoFillCheck.IsChecked == true
            ? CropTransparentBorder(_sourceImage)
            : _sourceImage;

        // Padding applies to each side as a fraction of size, and available is kept at least 1.
        // Example: size 256 with 10 % padding gives 25.6 px per side and 204.8 available. An
        // 800×400 source then scales by 0.256 and is drawn 204.8×102.4 at x 25.6, y 76.8.
        var padding = size * (PaddingSlider.Value / 100.0);
        var available = Math.Max(1, size - padding * 2);
        var scaleToFit = Math.Min(available / source.PixelWidth, available / source.PixelHeight);
        var zoom = _zoomPercent / 100.0;
        var scale = scaleToFit * zoom;

        var width = source.PixelWidth * scale;
        var height = source.PixelHeight * scale;
        var offsetXPixels = size * (_offsetXPercent / 100.0);
        var offsetYPixels = size * (_offsetYPercent / 100.0);
        var x = (size - width) / 2.0 + offsetXPixels;
        var y = (size - height) / 2.0 + offsetYPixels;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Parts that offsets or zoom push outside 0..size fall outside the fixed-size target
            // and are cut off.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size, size));
            dc.DrawImage(source, new Rect(x, y, width, height));
        }

        // At 96 dpi one drawing unit is one pixel, so the target is exactly size×size pixels.
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();


        BitmapSource result = target;

        // Effects run in a fixed order (key color, fade, sharpen), and each returns a new bitmap.
        // Fading after keying means keyed pixels stay transparent.
        if (TransparentColorCheck.IsChecked == true)
        {
            result = ApplyTransparentColor(result, _transparentColor, TransparencyToleranceSlider.Value / 100.0);
        }

        if (FadeEdgesCheck.IsChecked == true)
        {
            var edgeFade = FadeSlider.Value / 100.0;
            var cornerFade = CornerFadeSlider.Value / 100.0;
            if (edgeFade > 0 || cornerFade > 0)
            {
                result = ApplyEdgeFade(result, edgeFade, cornerFade);
            }
        }

        if (SharpenSmallCheck.IsChecked == true && size <= 32)
        {
            result = ApplyLightSharpen(result);
        }

        // Frozen whichever step produced it, so every returned bitmap is immutable.
        result.Freeze();
        return result;
    }

    private void PickTransparentColorFromPreview(Point point)
    {
        if (_sourceImage == null)
        {
            return;
        }

        // Wir sampeln die gerenderte 512×512-Vorschau bewusst ohne Transparenzfarb-,
        // Rand- und Schärfe-Effekte. Sonst würde die erzeugte Vorschau
        // mit sich selbst rekursiv gemischt und man bekäme eine unpassende Farbe.
        var size = 512;
        // Stage coordinates are mapped onto the 512 grid and clamped to a valid pixel: on a 400 px
        // stage, a click at (100, 300) samples (128, 384).
        var stageSize = Math.Max(1, Math.Min(PreviewSurface.ActualWidth, PreviewSurface.ActualHeight));
        var x = (int)Math.Clamp(point.X / stageSize * size, 0, size - 1);
        var y = (int)Math.Clamp(point.Y / stageSize * size, 0, size - 1);

        var previewImage = RenderPreviewWithoutEffects(size);
        const int bytesPerPixel = 4;
        var pixel = new byte[bytesPerPixel];
        // Copies one pixel with a stride of 4 bytes. The values are premultiplied and used as they
        // are, so a fully transparent pixel gives black and a half-transparent one a darker color.
        previewImage.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, bytesPerPixel, 0);

        // PixelFormats.Pbgra32 liefert in diesem Pixelformat B, G, R, A.
        _transparentColor = Color.FromRgb(pixel[2], pixel[1], pixel[0]);
        // Picking a color also switches keying on, and the refresh then renders with it.
        TransparentColorCheck.IsChecked = true;
        UpdateTransparentColorUi();
        RefreshPreview();
    }

    /// <summary>
    /// Any change to the placement math has to be made here and in RenderIcon alike, or the picked
    /// pixel will no longer match what the preview shows.
    /// </summary>
    private BitmapSource RenderPreviewWithoutEffects(int size)
    {
        // Gleiche Geometrie wie RenderIcon, aber ohne alle Nachbearbeitungs-Effekte.
        // Diese Darstellung wird für die Pipette verwendet,
        // damit die gewählte Farbe nicht von eigenen Effekten beeinflusst wird.
        if (_sourceImage == null)
        {
            throw new InvalidOperationException("Kein Bild geladen.");
        }

        var source = AutoFillCheck.IsChecked == true
            ? CropTransparentBorder(_sourceImage)
            : _sourceImage;

        var padding = size * (PaddingSlider.Value / 100.0);
        var available = Math.Max(1, size - padding * 2);
        var scaleToFit = Math.Min(available / source.PixelWidth, available / source.PixelHeight);
        var zoom = _zoomPercent / 100.0;
        var scale = scaleToFit * zoom;

        var width = source.PixelWidth * scale;
        var height = source.PixelHeight * scale;
        var offsetXPixels = size * (_offsetXPercent / 100.0);
        var offsetYPixels = size * (_offsetYPercent / 100.0);
        var x = (size - width) / 2.0 + offsetXPixels;
        var y = (size - height) / 2.0 + offsetYPixels;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size, size));
            dc.DrawImage(source, new Rect(x, y, width, height));
        }

        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    private BitmapSource ApplyTransparentColor(BitmapSource input, Color color, double tolerancePercent)
    {
        // Works on a copied byte array; the input bitmap is not modified.
        var source = ConvertToPbgra32(input);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[height * stride];
        source.CopyPixels(pixels, stride, 0);

        // Teil-Transparenz: 0 = nur exakte Treffer, höhere Werte blenden ähnliche Farben weich aus.
        // Bei Pbgra32 sind RGB vorab mit Alpha multipliziert. Vor dem Vergleich rechnen
        // wir das wieder zurück und mischen die Alpha je nach Farbdifferenz.
        var maxColorDistance = Math.Sqrt(255.0 * 255.0 * 3.0);
        // Tolerance is a distance in RGB space, where the largest possible distance is about
        // 441.7; 10 % therefore allows about 44.2.
        var tolerance = Math.Clamp(tolerancePercent, 0, 1) * maxColorDistance;

        for (var i = 0; i < pixels.Length; i += 4)
        {
            var b = pixels[i];
            var g = pixels[i + 1];
            var r = pixels[i + 2];
            var a = pixels[i + 3];

            // Fully transparent pixels have nothing to hide, and un-premultiplying them would
            // divide by zero alpha.
            if (a == 0)
            {
                continue;
            }

            var alpha = a / 255.0;
            // Un-premultiplying divides by alpha: a = 128 and r = 64 gives roughly 127.5. The
            // clamps below catch rounding that goes past 255.
            var straightR = alpha > 0 ? r / alpha : r;
            var straightG = alpha > 0 ? g / alpha : g;
            var straightB = alpha > 0 ? b / alpha : b;

            straightR = Math.Clamp(straightR, 0, 255);
            straightG = Math.Clamp(straightG, 0, 255);
            straightB = Math.Clamp(straightB, 0, 255);

            var dr = straightR - color.R;
            var dg = straightG - color.G;
            var db = straightB - color.B;
            var distance = Math.Sqrt(dr * dr + dg * dg + db * db);

            // Harte Kante bei 0 Prozent, weiche Anti-Aliasing-Ausläufer darüber.
            double keepFactor;
            // At an effective tolerance of zero, only pixels within 0.5 of the key are removed.
            // Otherwise alpha ramps smoothly: distance 0 makes the pixel fully transparent, half
            // the tolerance keeps 50 %, and at or beyond the tolerance the pixel is kept whole.
            if (tolerance <= 0.1)
            {
                keepFactor = distance < 0.5 ? 0 : 1;
            }
            else
            {
                keepFactor = SmoothStep(Math.Clamp(distance / tolerance, 0, 1));
            }

            // Alpha is scaled by the keep factor, then RGB is premultiplied again by the new
            // alpha, so each channel stays at or below alpha as Pbgra32 requires.
            var newA = (byte)Math.Clamp(a * keepFactor, 0, 255);
            var newAlpha = newA / 255.0;

            pixels[i] = (byte)Math.Clamp(straightB * newAlpha, 0, 255);
            pixels[i + 1] = (byte)Math.Clamp(straightG * newAlpha, 0, 255);
            pixels[i + 2] = (byte)Math.Clamp(straightR * newAlpha, 0, 255);
            pixels[i + 3] = newA;
        }

        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
    }

    private static BitmapSource CropTransparentBorder(BitmapSource input)
    {
        var source = ConvertToPbgra32(input);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[height * stride];
        source.CopyPixels(pixels, stride, 0);

        // The bounds start inverted so the first visible pixel sets all four; if no pixel is
        // visible, right stays -1.
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        // Pixels with alpha up to 3 count as empty, so faint noise does not stop the crop.
        const byte alphaThreshold = 3;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var alpha = pixels[y * stride + x * 4 + 3];
                if (alpha <= alphaThreshold)
                {
                    continue;
                }

                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        // A fully transparent image comes back uncropped, which avoids a zero-sized crop
        // rectangle.
        if (right < left || bottom < top)
        {
            return source;
        }

        // Bounds are inclusive, hence the +1: visible columns 10..89 give a width of 80.
        var crop = new CroppedBitmap(source, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        crop.Freeze();
        return crop;
    }


    private void UpdateTransparentColorUi()
    {
        if (!IsLoaded || TransparentColorSwatch == null || TransparentColorText == null)
        {
            return;
        }

        TransparentColorSwatch.Fill = new SolidColorBrush(_transparentColor);
        // Shows only RRGGBB in hex; alpha is not part of the key.
        TransparentColorText.Text = $"#{_transparentColor.R:X2}{_transparentColor.G:X2}{_transparentColor.B:X2}";
    }

    private BitmapSource ApplyEdgeFade(BitmapSource input, double edgeFadePercent, double cornerFadePercent)
    {
        var source = ConvertToPbgra32(input);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[height * stride];
        source.CopyPixels(pixels, stride, 0);

        // Fade widths are fractions of the shorter side: a 256 px icon with 10 % edge fade ramps
        // over 25.6 px.
        var baseSize = Math.Min(width, height);
        var edgeFadePx = baseSize * edgeFadePercent;
        var cornerFadePx = baseSize * cornerFadePercent;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                double factor = 1.0;

                // A fade under half a pixel is skipped, since it could not change any pixel.
                if (edgeFadePx > 0.5)
                {
                    // Distance to the nearest border, so border pixels get factor 0 and become
                    // fully transparent.
                    var edgeDistance = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                    factor *= SmoothStep(Math.Clamp(edgeDistance / edgeFadePx, 0, 1));
                }

                if (cornerFadePx > 0.5)
                {
                    // Combines the distances to the nearest vertical and horizontal edges, which
                    // is small only near corners. With a 20 px corner fade, pixel (0,0) becomes
                    // fully transparent while (12,16), at distance 20, is kept whole.
                    var dx = Math.Min(x, width - 1 - x);
                    var dy = Math.Min(y, height - 1 - y);
                    var cornerDistance = Math.Sqrt(dx * dx + dy * dy);
                    factor *= SmoothStep(Math.Clamp(cornerDistance / cornerFadePx, 0, 1));
                }

                var i = y * stride + x * 4;
                // All four channels, alpha included, are scaled by the same factor, which keeps
                // the premultiplied form valid; the cast truncates.
                pixels[i] = (byte)(pixels[i] * factor);
                pixels[i + 1] = (byte)(pixels[i + 1] * factor);
                pixels[i + 2] = (byte)(pixels[i + 2] * factor);
                pixels[i + 3] = (byte)(pixels[i + 3] * factor);
            }
        }

        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
    }

    private static double SmoothStep(double value)
    {
        value = Math.Clamp(value, 0, 1);
        // The smoothstep curve 3v²−2v³ is 0 at 0 and 1 at 1 with flat ends: 0.5 gives 0.5 and 0.25
        // gives 0.15625.
        return value * value * (3 - 2 * value);
    }

    private BitmapSource ApplyLightSharpen(BitmapSource input)
    {
        var source = ConvertToPbgra32(input);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var stride = width * 4;
        var original = new byte[height * stride];
        var output = new byte[height * stride];
        source.CopyPixels(original, stride, 0);
        Array.Copy(original, output, original.Length);

        // The kernel is five times the center minus the four direct neighbors; its weights sum to
        // 1, so flat areas stay unchanged. The outer rows and columns keep their original values.
        // Reads come from the original so sharpened values are not fed back in.
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var i = y * stride + x * 4;
                for (var c = 0; c < 4; c++)
                {
                    var center = original[i + c] * 5;
                    var neighbors = original[i - 4 + c] + original[i + 4 + c] + original[i - stride + c] + original[i + stride + c];
                    // Applied to every channel including alpha and clamped: a center of 100 with
                    // four neighbors of 90 gives 500 − 360 = 140.
                    output[i + c] = (byte)Math.Clamp(center - neighbors, 0, 255);
                }
            }
        }

        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, output, stride);
    }

    private static BitmapSource ConvertToPbgra32(BitmapSource source)
    {
        // Pbgra32 input is returned as is, without conversion.
        if (source.Format == PixelFormats.Pbgra32)
        {
            return source;
        }

        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    private static byte[] EncodePng(BitmapSource source)
    {
        // Encodes a single frame into an in-memory PNG and returns its bytes.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Lazy, depth-first, parent-before-children walk that yields matching descendants of root but
    /// never root itself.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null)
        {
            yield break;
        }

        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }
}
