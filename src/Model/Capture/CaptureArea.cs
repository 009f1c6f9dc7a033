namespace GyStationNet.Model.Capture
{
    /// <summary>
    /// The screen rectangle that the user selected, in pixels.
    /// </summary>
    public class CaptureArea
    {
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }

        public CaptureArea(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
