/// <summary>
/// Material measures in device-independent pixels, for the header veil above the board.
/// </summary>
internal static class AndroidMaterial
{
    internal static class Spacing
    {
        internal const double SearchBottom = 8;
        internal const double Control = 16;
    }
    internal static class Metric
    {
        internal const double TopBar = 64;
    }
}
