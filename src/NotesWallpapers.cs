/*
 * Loads wallpaper names, credits and JPEG images from zip archives embedded as resources: a shared
 * archive that is always read, plus an optional desktop archive. Numbers above SharedCount are
 * read from the desktop archive, and the name list gets a fixed first entry, so index 0 is not a
 * wallpaper.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Imaging;

internal static class NotesWallpapers
{
    internal const int SharedCount = 50;
    internal const int FirstGalaxy = 76;
    internal const int LastDesktop = 95;
    private const string DesktopResource = "notes.wallpapers.desktop.zip";
    /// <summary>
    /// Checked once at type initialization; when false, only the shared archive is read.
    /// </summary>
    internal static bool HasDesktop { get; } =
        Array.IndexOf(typeof(NotesWallpapers).Assembly.GetManifestResourceNames(), DesktopResource) >= 0;

    private static ZipArchive Open(bool desktop = false) =>
        new ZipArchive(typeof(NotesWallpapers).Assembly.GetManifestResourceStream(desktop ? DesktopResource : "notes.wallpapers.zip") ??
            throw new IOException("De Notes-wallpapers ontbreken."));

    private static string Text(string name, bool desktop = false)
    {
        using var zip = Open(desktop); using var stream = new StreamReader(zip.GetEntry(name).Open());
        // Trailing line breaks are trimmed so the split in Names yields no empty last entry.
        return stream.ReadToEnd().TrimEnd('\r', '\n');
    }

    internal static string[] Names() =>
        ("Zonder achtergrond\n" + Text("names.txt") + (HasDesktop ? "\n" + Text("names.txt", true) : "")).Split('\n');
    internal static string Credits() =>
        Text("credits.txt") + (HasDesktop ? "\n\nWindows-wallpapers\n\n" + Text("credits.txt", true) : "");

    internal static BitmapSource Read(int number, bool preview)
    {
        // With the desktop archive, 1 to 95 are valid; 51 and above open it.
        if (number < 1 || number > (HasDesktop ? LastDesktop : SharedCount)) return null;
        using var zip = Open(number > SharedCount); using var stream = zip.GetEntry(
            "board_wallpaper_" + number.ToString("00") + (preview ? "_preview" : "") + ".jpg").Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        memory.Position = 0; var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes during EndInit, before the zip and memory streams are disposed; Freeze
        // lets other threads use the image.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = memory;
        image.EndInit(); image.Freeze(); return image;
    }
}
