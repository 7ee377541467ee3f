/*
 * Reads the current macOS account's short and full user names by calling Foundation's NSUserName
 * and NSFullUserName directly, then wraps the returned NSString pointers as managed strings.
 */
using System;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace PresentationMac
{
    public static class FoundationHelper
    {
        [DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSUserName")]
        private static extern IntPtr _NSUserName();

        [DllImport("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSFullUserName")]
        private static extern IntPtr _NSFullUserName();

        /// <summary>
        /// Each read calls into native code again, because nothing is cached.
        /// </summary>
        public static string UserName => Runtime.GetNSObject<NSString>(_NSUserName());

        public static string FullUserName => Runtime.GetNSObject<NSString>(_NSFullUserName());
    }
}
