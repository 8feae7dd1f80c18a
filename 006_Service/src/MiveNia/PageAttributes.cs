namespace MiveNia
{
    public class PageAttributes
    {
        public string contentType = string.Empty;       // specific content type identifier for this page
        public int imageBitDepth;                       // bits per pixel for this page's image
        public int imageHeight;                         // height in pixels of this page's image
        public int imageWidth;                          // width in pixels of this page's image
        /// <summary>
        /// Resolution is kept per axis. For example, 1700 pixels at 200 pixels/inch is 8.5 inches.
        /// </summary>
        public double imageXResolution;                 // pixels/inch for this page's image
        public double imageYResolution;                 // pixels/inch for this page's image
    }
}
