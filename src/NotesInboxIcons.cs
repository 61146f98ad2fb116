using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// The app icons to choose from under "App-icoon". The art is a placeholder: each icon is a square
/// of one colour, made here.
/// </summary>
static class NotesInboxIcons
{
    internal static readonly string[] Names = { "Standaard", "Oceaan", "Bos", "Zonsondergang", "Nacht" };
    static readonly uint[] Colors = { 0x365292, 0x145C52, 0x18603C, 0x863F2F, 0x222C36 };

    /// <summary>
    /// An index outside the list gives the first icon, so an unknown stored choice still shows
    /// one.
    /// </summary>
    internal static ImageSource Get(int index)
    {
        var color = Colors[index >= 0 && index < Colors.Length ? index : 0];
        var pixels = new uint[32 * 32];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = color;
        var icon = BitmapFrame.Create(BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgr32, null, pixels, 32 * 4));
        icon.Freeze(); return icon;
    }
}
