// Replacement for the FTIR input library's video format (Equis.Xna.Input).
namespace Equis.Xna.Input
{
    /// <summary>Size and nominal rate of the camera's frames.</summary>
    public class VideoFormat
    {
        public VideoFormat(int width, int height, double framesPerSecond)
        {
            this.Width = width;
            this.Height = height;
            this.FramesPerSecond = framesPerSecond;
        }

        public int Width { get; }
        public int Height { get; }
        public double FramesPerSecond { get; }
    }
}
