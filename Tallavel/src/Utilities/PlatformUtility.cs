/*
 * Exposes the running platform as a lazily filled value, with boolean shortcuts derived from it.
 */
namespace Tallavel.Utilities
{
    public static class PlatformUtility
    {
        private static Platform? _platform;
        public static Platform Platform
        {
            get
            {
                // The first read stores Windows in _platform. No other code in this class assigns
                // it, so later reads return that cached value, and IsLinux and IsMacOsx compare
                // against it.
                if(!_platform.HasValue)
                {
                    _platform = Platform.Windows;
                }
                return _platform.Value;
            }
        }

        public static bool IsLinux
        {
            get
            {
                return Platform == Platform.Linux;
            }
        }

        public static bool IsMacOsx
        {
            get
            {
                return Platform == Platform.MacOSX;
            }
        }

        public static bool IsNix
        {
            get
            {
                return (IsLinux || IsMacOsx);
            }
        }

        public static bool IsWindows
        {
            get
            {
                return Platform == Platform.Windows;
            }
        }
    }
}
