// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// value types (Color, Thickness, GridLength, Rectangle, Size, LayoutOptions, OnPlatform<T>),
// image sources, keyboards, easings and the enums the app and its XAML use.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    /// <summary>
    /// Value types, enums, image sources, keyboards and easings that the app's code and XAML build
    /// against. The structs hold plain properties and compare by value. Color clamps each channel
    /// to 0..1 and works out its hue, saturation and luminosity in its constructor. The image
    /// sources only carry a file name or a stream factory and load nothing themselves.
    /// </summary>
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }
    public enum StackOrientation { Vertical, Horizontal }
    public enum TextAlignment { Start, Center, End }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum NamedSize { Default, Micro, Small, Medium, Large }
    public enum SeparatorVisibility { Default, None }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum TableIntent { Menu, Settings, Form, Data }
    [Flags] public enum MeasureFlags { None = 0, IncludeMargins = 1 }
    public enum TargetPlatform { Other, iOS, Android, WinPhone, Windows }
    public enum GridUnitType { Absolute, Star, Auto }
    public enum LayoutAlignment { Start, Center, End, Fill }
    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8,
        PositionProportional = 3, SizeProportional = 12, All = 15
    }

    public struct Color : IEquatable<Color>
    {
        readonly bool isDefault;
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public double Hue { get; }
        public double Saturation { get; }
        public double Luminosity { get; }

        public Color(double r, double g, double b, double a)
        {
            isDefault = false;
            R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a);
            double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B)), d = max - min;
            Luminosity = (max + min) / 2;
            if (d == 0) { Hue = 0; Saturation = 0; }
            else
            {
                Saturation = Luminosity > 0.5 ? d / (2 - max - min) : d / (max + min);
                double h = max == R ? (G - B) / d + (G < B ? 6 : 0) : max == G ? (B - R) / d + 2 : (R - G) / d + 4;
                Hue = h / 6;
            }
        }
        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double value) : this(value, value, value, 1) { }
        Color(bool def) { this = default; isDefault = def; R = G = B = A = -1; Hue = Saturation = Luminosity = -1; }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public static Color Default => new Color(true);
        public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color Gray = FromRgb(128, 128, 128);

        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);

        public static Color FromHex(string hex)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            int V(int i, int n) => int.Parse(n == 1 ? new string(hex[i], 2) : hex.Substring(i, 2), NumberStyles.HexNumber);
            switch (hex.Length)
            {
                case 3: return FromRgb(V(0, 1), V(1, 1), V(2, 1));
                case 4: return FromRgba(V(1, 1), V(2, 1), V(3, 1), V(0, 1));
                case 6: return FromRgb(V(0, 2), V(2, 2), V(4, 2));
                case 8: return FromRgba(V(2, 2), V(4, 2), V(6, 2), V(0, 2));
                default: return Default;
            }
        }

        static Color FromHsla(double h, double s, double l, double a)
        {
            h = Clamp(h); s = Clamp(s); l = Clamp(l);
            if (s == 0) return new Color(l, l, l, a);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            double C(double t)
            {
                if (t < 0) t += 1; if (t > 1) t -= 1;
                return t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
            }
            return new Color(C(h + 1 / 3.0), C(h), C(h - 1 / 3.0), a);
        }

        public Color WithLuminosity(double luminosity) => FromHsla(Hue, Saturation, luminosity, A);

        public string ToHex() => isDefault ? "Default" :
            "#" + ((int)Math.Round(A * 255)).ToString("X2") + ((int)Math.Round(R * 255)).ToString("X2") +
            ((int)Math.Round(G * 255)).ToString("X2") + ((int)Math.Round(B * 255)).ToString("X2");
        public override string ToString() => ToHex();
        public bool Equals(Color o) => isDefault == o.isDefault && R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(isDefault, R, G, B, A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
    }

    public struct Thickness : IEquatable<Thickness>
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
        public override string ToString() => FormattableString.Invariant($"{Left},{Top},{Right},{Bottom}");
    }

    public struct Size : IEquatable<Size>
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height) { Width = width; Height = height; }
        public static readonly Size Zero = new Size();
        public bool Equals(Size o) => Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Size s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public static bool operator ==(Size a, Size b) => a.Equals(b);
        public static bool operator !=(Size a, Size b) => !a.Equals(b);
        public override string ToString() => FormattableString.Invariant($"{Width}x{Height}");
    }

    public struct Rectangle : IEquatable<Rectangle>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public static readonly Rectangle Zero = new Rectangle();
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public bool Equals(Rectangle o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Rectangle r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(Rectangle a, Rectangle b) => a.Equals(b);
        public static bool operator !=(Rectangle a, Rectangle b) => !a.Equals(b);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Width},{Height}");
    }

    public struct SizeRequest
    {
        public Size Request { get; set; }
        public Size Minimum { get; set; }
        public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) : this(request, request) { }
        public override string ToString() => "Request=" + Request + ", Minimum=" + Minimum;
    }

    public struct LayoutOptions
    {
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public struct GridLength
    {
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        /// <summary>
        /// Any value and unit are stored as given in this stub, unlike Xamarin.Forms, whose
        /// GridLength constructor throws ArgumentException for a negative or NaN value.
        /// </summary>
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
        public override string ToString() => IsAuto ? "Auto" : IsStar ? Value.ToString(CultureInfo.InvariantCulture) + "*" : Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Gives the loader and the bindings the value of an OnPlatform&lt;T&gt; (the Android one).</summary>
    internal interface IOnPlatformValue { object PlatformValue { get; } }

    /// <summary>Legacy per-platform value: converts to the Android value, default(T) when none is set.</summary>
    public class OnPlatform<T> : IOnPlatformValue
    {
        public T iOS { get; set; }
        public T Android { get; set; }
        public T WinPhone { get; set; }
        object IOnPlatformValue.PlatformValue => Android;
        public static implicit operator T(OnPlatform<T> onPlatform) => onPlatform == null ? default : onPlatform.Android;
    }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        /// <summary>An embedded resource; a null assembly means the calling one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            sourceAssembly = sourceAssembly ?? Assembly.GetCallingAssembly();
            return new StreamImageSource { Name = resource, Stream = () => sourceAssembly.GetManifestResourceStream(resource) };
        }

        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Name = "stream", Stream = stream };
        public static implicit operator ImageSource(string source) => source == null ? null : FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public static implicit operator FileImageSource(string file) => file == null ? null : new FileImageSource { File = file };
        public static implicit operator string(FileImageSource file) => file?.File;
        public override string ToString() => File;
    }

    public sealed class StreamImageSource : ImageSource
    {
        public string Name { get; set; }
        /// <summary>
        /// In this stub this is a plain Func&lt;Stream&gt; that hands back the stream at once,
        /// while Xamarin.Forms types this property as Func&lt;CancellationToken,
        /// Task&lt;Stream&gt;&gt;.
        /// </summary>
        public Func<Stream> Stream { get; set; }
        public override string ToString() => Name;
    }

    public class Keyboard
    {
        readonly string name;
        Keyboard(string name) { this.name = name; }
        /// <summary>
        /// This stub defines only Default, Plain and Numeric, while Xamarin.Forms also has
        /// keyboards such as Chat, Email, Telephone, Text and Url, and a Create factory.
        /// </summary>
        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public override string ToString() => name;
    }

    public class Easing
    {
        readonly Func<double, double> f;
        /// <summary>
        /// This stub accepts a null function, which then fails only when Ease is called, unlike
        /// Xamarin.Forms, whose constructor throws ArgumentNullException.
        /// </summary>
        public Easing(Func<double, double> easingFunc) { f = easingFunc; }
        public double Ease(double v) => f(v);
        /// <summary>
        /// Linear is the only preset in this stub, while Xamarin.Forms also defines curves such as
        /// SinIn, CubicOut, BounceIn and SpringOut.
        /// </summary>
        public static readonly Easing Linear = new Easing(x => x);
    }
}
