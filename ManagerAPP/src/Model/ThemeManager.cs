/*
 * Groups two sets of colour strings into a theme. ThemeManager holds one ThemeColorPrimary and one
 * ThemeColorSecondary, which its second constructor sets together. The primary set needs only a
 * tint; its other slots take six-character default strings with no leading #. The secondary set
 * has twelve slots that must all be given.
 */
namespace ManagerAPP.Model
{
    /// <summary>
    /// With no access modifier the class is internal, so only this assembly can use it.
    /// </summary>
    class ThemeManager
    {
        public ThemeColorPrimary ThemePrimaries { get; set; }
        public ThemeColorSecondary ThemeSecondaries { get; set; }
        public ThemeManager() { }
        public ThemeManager(ThemeColorPrimary myPrimaryColors, ThemeColorSecondary mySecondaryColors )
        {
            this.ThemePrimaries = myPrimaryColors;
            this.ThemeSecondaries = mySecondaryColors;
        }
    }

    public class ThemeColorPrimary {
        public string TINT { get; set; } 
        public string P_0 { get; set; }
        public string P00 { get; set; }
        public string P01 { get; set; }
        public string P02 { get; set; }
        public string P03 { get; set; }
        public string P04 { get; set; }
        public string P05 { get; set; }
        public string P06 { get; set; }
        public string P07 { get; set; }
        public string P08 { get; set; }
        public string P09 { get; set; }


        /// <summary>
        /// Only tint is required; any omitted slot keeps its default, e.g. passing just a tint
        /// leaves P05 as "F0B906" and P09 as "F25C03".
        /// </summary>
        public ThemeColorPrimary(string tint, string P_0 = "006640", string P00 = "23AC2F", string P01 = "2ED43C", string P02 = "26BA33",
           string P03 = "52D663", string P04 = "58DD63", string P05 = "F0B906", string P06 = "74E27E", string P07 ="F38604", string P09 = "F25C03" )
        {
            this.TINT = tint;
            this.P_0 = P_0;
            this.P00 = P00;
            this.P01 = P01;
            this.P02 = P02;
            this.P03 = P03;
            this.P04 = P04;
            this.P05 = P05;
            this.P06 = P06;
            this.P07 = P07;
            this.P09 = P09;
        }
    }
    public class ThemeColorSecondary
    {

        public string S000 { get; set; }
        public string S050 { get; set; }
        public string S100 { get; set; }
        public string S200 { get; set; }
        public string S300 { get; set; }
        public string S400 { get; set; }
        public string S500 { get; set; }
        public string S600 { get; set; }
        public string S700 { get; set; }
        public string S800 { get; set; }
        public string S900 { get; set; }
        public string SF00 { get; set; }
        /// <summary>
        /// There are no defaults here: all twelve values must be passed, and each is stored in the
        /// property of the same name.
        /// </summary>
        public ThemeColorSecondary(string S000, string S050, string S100, string S200, string S300, string S400, string S500, string S600, string S700, string S800, string S900, string SF00)
        {
            this.S000 = S000;
            this.S050 = S050;
            this.S100 = S100;
            this.S200 = S200;
            this.S300 = S300;
            this.S400 = S400;
            this.S500 = S500;
            this.S600 = S600;
            this.S700 = S700;
            this.S800 = S800;
            this.S900 = S900;
            this.SF00 = SF00;
        }
    }
}
