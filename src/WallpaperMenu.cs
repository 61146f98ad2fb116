internal static class WallpaperMenu
{
    /// <summary>
    /// The wallpaper categories by number: 0 to 50 are the basic set, 51 to 75 tropical beaches
    /// and 76 and up galaxies, as the gallery counts them.
    /// </summary>
    internal static int Category(int number) => number >= NotesWallpapers.FirstGalaxy ? 2 : number > NotesWallpapers.SharedCount ? 1 : 0;
}
