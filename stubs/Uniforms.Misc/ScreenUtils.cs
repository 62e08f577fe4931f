// Stand-in for Uniforms.Misc: ScreenUtils.ScreenSize, the device's screen size in device-independent units.
// Host hook: the platform sets ScreenUtils.ScreenSize at start; until then a common phone size (360 x 640).
using Xamarin.Forms;

namespace Uniforms.Misc
{
    public static class ScreenUtils
    {
        public static Size ScreenSize { get; set; } = new Size(360, 640);
    }
}
