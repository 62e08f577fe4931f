/*
 * Maps a theme name to one of four fixed palettes, converts its hex strings into the static
 * AppColor values and App.TINT_COLOR, and then notifies listeners. The constructor applies the
 * theme saved in the app settings, and later assignments to Theme repaint only when the name
 * differs from the current one. Unknown names fall back to Default, and ThemeChanged is raised on
 * the main thread after the colors are already in place.
 */
using System;
using ManagerAPP.Model;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class ThemeManager
    {
        /// <summary>
        /// Cast at construction, so a ThemeManager must be created while Application.Current is an
        /// App instance.
        /// </summary>
        private App _app = (App)Xamarin.Forms.Application.Current;
        private string _theme;

        public event EventHandler ThemeChanged;

        public string Theme
        {
            get => _theme;
            set
            {
                // The field starts null, so a null stored theme equals it and the constructor
                // applies no palette. An unknown name is stored as Default, so assigning it again
                // repaints again.
                if (value != _theme)
                    InitThemeColors(value);
            }
        }

        public ThemeManager()
        {
            Theme = _app.AppSettings.Theme;
        }

        private void InitThemeColors(string theme)
        {
            _theme = theme;
            switch (theme)
            {
                case "Theme1":
                    SetTheme1Colors();
                    break;
                case "Theme2":
                    SetTheme2Colors();
                    break;
                case "Theme3":
                    SetTheme3Colors();
                    break;
                default:
                    _theme = "Default";
                    SetDefaultColors();
                    break;
            }
            // Skips the dispatch when nobody listens; the second null check covers handlers
            // removed before the queued call runs.
            if (ThemeChanged != null) {
                Device.BeginInvokeOnMainThread (() => {
                    ThemeChanged?.Invoke (this, EventArgs.Empty);
                });
            }
        }

        private void SetTheme1Colors()
        {
            // Eleven hex strings in constructor order; the eighth, tenth and eleventh values are
            // the same in all four palettes.
            var c = new ThemeColorPrimary("00796B",
                                          "004D40",
                                          "00897B",
                                          "4DB6AC",
                                          "26A69A",
                                          "80CBC4",
                                          "B2DFDB",
                                          "F0B906",
                                          "E0F2F1",
                                          "F38604", 
                                          "F25C03");
            SetPrimaryColors(c);
        }

        private void SetTheme2Colors()
        {
            var c = new ThemeColorPrimary("C2185B",
                                          "880E4F",
                                          "D81B60",
                                          "F06292",
                                          "EC407A",
                                          "F48FB1",
                                          "F8BBD0",
                                          "F0B906",
                                          "FCE4EC",
                                          "F38604", 
                                          "F25C03");
            SetPrimaryColors(c);
        }

        private void SetTheme3Colors()
        {
            var c = new ThemeColorPrimary("008855",
                                          "006640",
                                          "23AC2F",
                                          "2ED43C",
                                          "26BA33",
                                          "52D663",
                                          "58DD63",
                                          "F0B906",
                                          "74E27E",
                                          "F38604", 
                                          "F25C03");
            SetPrimaryColors(c);
        }

        private void SetDefaultColors()
        {
            var c = new ThemeColorPrimary("0288D1",
                                          "01579B",
                                          "039BE5",
                                          "4FC3F7",
                                          "29B6F6",
                                          "81D4FA",
                                          "80D8FF",
                                          "F0B906",
                                          "E1F5FE",
                                          "F38604", 
                                          "F25C03");
            SetPrimaryColors(c);
        }

        /// <summary>
        /// Color.FromHex parses each string into the static AppColor fields, so every reader of
        /// AppColor sees the new palette, and the tint is also stored unparsed in App.TINT_COLOR.
        /// </summary>
        private void SetPrimaryColors(ThemeColorPrimary colors)
        {
            AppColor.TINT = Color.FromHex(colors.TINT);

            AppColor.P_0 = Color.FromHex(colors.P_0);
            AppColor.P00 = Color.FromHex(colors.P00);
            AppColor.P01 = Color.FromHex(colors.P01);
            AppColor.P02 = Color.FromHex(colors.P02);
            AppColor.P03 = Color.FromHex(colors.P03);
            AppColor.P04 = Color.FromHex(colors.P04);
            AppColor.P05 = Color.FromHex(colors.P05);
            AppColor.P06 = Color.FromHex(colors.P06);
            AppColor.P07 = Color.FromHex(colors.P07);
            AppColor.P09 = Color.FromHex(colors.P09);

            App.TINT_COLOR = colors.TINT;
        }
    }
}
