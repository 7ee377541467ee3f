// Stand-in for the Material.Mac.Animation package, for the macOS build only: RippleStop and
// RippleBorder draw a plain ripple with CoreAnimation, a circle that grows from the clicked point
// and fades out.
using System;
using System.Linq;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace Material.Mac.Animation
{
    public static class RippleExtensions
    {
        private const string RippleLayerName = "ripple";

        public static void RippleStop(this NSView view)
        {
            foreach (var layer in view.Layer?.Sublayers?.Where(l => l.Name == RippleLayerName).ToArray() ?? new CALayer[0])
                layer.RemoveFromSuperLayer();
        }

        public static void RippleBorder(this NSView view, CGPoint location, NSColor color)
        {
            view.WantsLayer = true;
            view.Layer.MasksToBounds = true;

            // Large enough to reach the farthest corner from any point of the view.
            var radius = (nfloat)Math.Sqrt(view.Bounds.Width * view.Bounds.Width + view.Bounds.Height * view.Bounds.Height);
            var ripple = new CAShapeLayer
            {
                Name = RippleLayerName,
                Frame = new CGRect(location.X - radius, location.Y - radius, radius * 2, radius * 2),
                Path = CGPath.EllipseFromRect(new CGRect(0, 0, radius * 2, radius * 2)),
                FillColor = color.CGColor,
                Opacity = 0
            };
            view.Layer.AddSublayer(ripple);

            var grow = CABasicAnimation.FromKeyPath("transform.scale");
            grow.From = NSNumber.FromDouble(0);
            grow.To = NSNumber.FromDouble(1);
            var fade = CABasicAnimation.FromKeyPath("opacity");
            fade.From = NSNumber.FromDouble(0.5);
            fade.To = NSNumber.FromDouble(0);
            var animation = new CAAnimationGroup { Animations = new CAAnimation[] { grow, fade }, Duration = 0.5 };
            animation.AnimationStopped += (sender, args) => ripple.RemoveFromSuperLayer();
            ripple.AddAnimation(animation, RippleLayerName);
        }
    }
}
