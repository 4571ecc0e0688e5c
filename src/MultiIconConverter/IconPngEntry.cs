/*
 * Pairs an icon's pixel size with its encoded PNG bytes.
 */
namespace MultiIconConverter;

public sealed record IconPngEntry(int Size, byte[] PngData);
