/*
 * Holds a screenshot's width and height, built through a static factory or by setting both
 * properties.
 */
namespace Oblatix.CyveTor.Server.Resources.V3
{
    public class V3ScreenshotSizeResource
    {
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Stores both values exactly as given, including zero or negative ones.
        /// </summary>
        public static V3ScreenshotSizeResource Create(int width, int height)
        {
			return new V3ScreenshotSizeResource
			{
				Width = width,
				Height = height
			};
		}
    }
}
