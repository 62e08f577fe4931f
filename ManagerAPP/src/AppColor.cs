/*
 * Defines the app's color palette as static Xamarin.Forms colors parsed from hex strings. The S
 * series runs from white (S000) to black (SF00), and TINT and the P series sit alongside it. The
 * fields are not readonly, so assigning one changes what every later reader gets. Because Color is
 * a struct, values already copied into views keep the old color.
 */
using Xamarin.Forms;

namespace ManagerAPP
{
	public static class AppColor
	{
		public static Color TINT = Color.FromHex("0288D1");
		public static Color P_0 = Color.FromHex("01579B");
		public static Color P00 = Color.FromHex("039BE5");
		public static Color P01 = Color.FromHex("4FC3F7");
		public static Color P02 = Color.FromHex("29B6F6");
		public static Color P03 = Color.FromHex("81D4FA");
		public static Color P04 = Color.FromHex("80D8FF");
		public static Color P05 = Color.FromHex("F0B906");
		public static Color P06 = Color.FromHex("E1F5FE");
		public static Color P07 = Color.FromHex("F38604");
		public static Color P09 = Color.FromHex("F25C03");
		public static Color S000 = Color.FromHex("FFFFFF");
		public static Color S050 = Color.FromHex("ECEFF1");
		public static Color S100 = Color.FromHex("CFD8DC");
		public static Color S200 = Color.FromHex("B0BEC5");
		public static Color S300 = Color.FromHex("90A4AE");
		public static Color S400 = Color.FromHex("78909C");
		public static Color S500 = Color.FromHex("607D8B");
		public static Color S600 = Color.FromHex("546E7A");
		public static Color S700 = Color.FromHex("455A64");
		public static Color S800 = Color.FromHex("37474F");
		public static Color S900 = Color.FromHex("263238");
		public static Color SF00 = Color.FromHex("000000");
	}
}
