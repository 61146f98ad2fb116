/*
 * Checks the wallpaper gallery: its names list, which begins with the no-background entry followed
 * by the shared wallpapers, and its credits text.
 */
using Xunit;

public class WallpaperTests
{
    [Fact]
    public void GalleryNamesAndCreditsComeFromTheEmbeddedWallpapers()
    {
        var names = NotesWallpapers.Names();
        // One entry for "no background" sits before the shared wallpapers, so the list has
        // SharedCount + 1 names.
        Assert.Equal(NotesWallpapers.SharedCount + 1, names.Length);
        Assert.Equal("Zonder achtergrond", names[0]);
        Assert.Equal("Effen kleur 1", names[1]);
        Assert.Equal("Effen kleur 50", names[50]);
        Assert.StartsWith("Tijdelijke achtergronden", NotesWallpapers.Credits());
        Assert.False(NotesWallpapers.HasDesktop);
    }
}
