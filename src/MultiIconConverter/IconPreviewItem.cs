/*
 * Holds a pixel size, a display label and a WPF bitmap.
 */
using System.Windows.Media.Imaging;

namespace MultiIconConverter;

public sealed record IconPreviewItem(int Size, string Label, BitmapSource Image);
