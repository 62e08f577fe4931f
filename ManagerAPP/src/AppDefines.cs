/*
 * Global build and device flags. VERSION and BUILD are null and EMULATOR is false until something
 * assigns them.
 */
using Xamarin.Forms;

namespace ManagerAPP
{
	public static class AppDefines
	{
		public static string VERSION { get; set; }
		public static string BUILD { get; set; }
		public static bool EMULATOR { get; set; }
		public static bool IS_NORTAVEL = false;
		public static bool IS_TORLETRO = true;
		public static bool IS_IPHONE_X = false;
	}
}
