/*
 * Views for one tile in the user's desktop collection. UserMachineItemController is the collection
 * item, loaded from a nib, with setters for the tile's name and icon. Its root view,
 * UserMachineItem, records where the last mouse-down happened, and AnimateSelection plays a ripple
 * from that point. UserMachineCollectionView declares two outlets of its own.
 */
using AppKit;
using Foundation;
using ObjCRuntime;
using System;
using System.CodeDom.Compiler;
using CoreGraphics;
using Material.Mac.Animation;

namespace PresentationMac
{
    [Register("UserMachineCollectionView")]
    internal class UserMachineCollectionView
    {
        [Outlet]
        private NSImageView icon { get; set; }

        [Outlet]
        private NSTextField name { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (icon != null)
            {
                icon.Dispose();
                icon = null;
            }

            if (name != null)
            {
                name.Dispose();
                name = null;
            }
        }
    }

    [Register("UserMachineItem")]
    public class UserMachineItem : NSView
    {
        /// <summary>
        /// Last mouse-down point in this view's coordinates; it is null once AnimateClick has used
        /// it.
        /// </summary>
        private CGPoint? _lastClickLocation;

        public UserMachineItem(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public UserMachineItem(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        private void Initialize()
        {
            
        }

        public override void MouseDown(NSEvent theEvent)
        {
            base.MouseDown(theEvent);
            // A null view converts from window coordinates into this view's own coordinates.
            _lastClickLocation = ConvertPointFromView(theEvent.LocationInWindow, null);
        }

        /// <summary>
        /// Plays one ripple per recorded click; with no click recorded it does nothing.
        /// </summary>
        internal void AnimateClick()
        {
            if (_lastClickLocation == null)
            {
                return;
            }
            // Stops any running ripple before starting the new one at the click point.
            this.RippleStop();
            this.RippleBorder(_lastClickLocation.Value, NSColor.LightGray);
            _lastClickLocation = null;
        }
    }

    /// <summary>
    /// Collection item whose view always comes from the UserMachineItem nib; the nib name given to
    /// the constructor is ignored.
    /// </summary>
    [Register("UserMachineItemController")]
    public class UserMachineItemController : NSCollectionViewItem
    {
        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithNibName:bundle:")]
        public UserMachineItemController(string nibId, NSBundle bundle) : base("UserMachineItem", bundle)
        {
            Initialize();
        }

        #endregion

        [Outlet]
        private NSImageView icon { get; set; }

        [Outlet]
        private NSTextField name { get; set; }

        private void Initialize()
        {
            
        }

        /// <summary>
        /// Reads and writes the name outlet directly, so the nib must be loaded first.
        /// </summary>
        public string Name
        {
            get { return name.StringValue; }
            set { name.StringValue =  value; }
        }

        public NSImage Icon
        {
            get { return icon.Image; }
            set { icon.Image = value; }
        }

        /// <summary>
        /// Casts the base view, so the nib's root view must be a UserMachineItem.
        /// </summary>
        public new UserMachineItem View
        {
            get { return (UserMachineItem)base.View; }
        }

        public void AnimateSelection()
        {
            // The null check skips the ripple when there is no view.
            View?.AnimateClick();
        }

        private void ReleaseDesignerOutlets()
        {
            if (icon != null)
            {
                icon.Dispose();
                icon = null;
            }

            if (name != null)
            {
                name.Dispose();
                name = null;
            }
        }
    }
}
