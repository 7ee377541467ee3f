/*
 * Returns a new image that has the source image's shape, recoloured in a single tint colour.
 */
using AppKit;
using CoreGraphics;

namespace PresentationMac
{
    public static class ImageExtensions
    {
        public static NSImage ImageTintedWithColor(this NSImage sourceImage, NSColor tintColor)
        {
            return NSImage.ImageWithSize(sourceImage.Size, false,
                rect =>
                {
                    sourceImage.DrawInRect(rect, CGRect.Empty, NSCompositingOperation.SourceOver, 1);
                    tintColor.Set();
                    // SourceAtop paints the colour only where the image has already drawn pixels,
                    // so transparent areas stay transparent.
                    NSGraphics.RectFill(rect, NSCompositingOperation.SourceAtop);
                    return true;
                });
        }
    }
}
