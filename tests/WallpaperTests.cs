using Xunit;

public class WallpaperTests
{
    [Fact]
    public void GalleryNamesAndCreditsComeFromTheEmbeddedWallpapers()
    {
        var names = NotesWallpapers.Names();
        Assert.Equal(NotesWallpapers.SharedCount + 1, names.Length);
        Assert.Equal("Zonder achtergrond", names[0]);
        Assert.All(names, name => Assert.False(string.IsNullOrWhiteSpace(name)));
        Assert.StartsWith("Tijdelijke achtergronden", NotesWallpapers.Credits());
        Assert.False(NotesWallpapers.HasDesktop);
    }
}
