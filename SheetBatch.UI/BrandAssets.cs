namespace SheetBatch.UI;

/// <summary>
/// Brand art for the studio page. The logo and icon are a blank placeholder PNG; no font is shipped,
/// so the page's CSS font fallbacks apply.
/// </summary>
public static class BrandAssets
{
    private const string BlankPng = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

    public static string GetLogoDataUri() => BlankPng;
    public static string GetIconDataUri() => BlankPng;
    public static string GetFontFaceCss() => "";
}
