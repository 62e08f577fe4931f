// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// layouts (StackLayout, Grid, AbsoluteLayout), ContentView/Frame, ControlTemplate + ContentPresenter, templates.
//
// Layout policy (a simple pass, run by VisualElement.Layout, i.e. whenever the platform lays out the page):
//  - every Layout(bounds) call lays out the children again; SizeChanged is raised when the size changed,
//    after the children got their bounds. A page's Layout call repeats its pass (up to 10 times) while the pass
//    changed the tree (children added, properties set by SizeChanged handlers), so no separate re-layout runs
//    when children are added later: they get their bounds at the platform's next page.Layout call.
//  - a child is placed in its region minus its Margin; Fill options take the region's size, Start/Center/End
//    take the measured size (WidthRequest/HeightRequest win) and align.
//  - StackLayout: children stacked along the orientation with Spacing; measured lengths; what is left is shared
//    by the children whose options say AndExpand.
//  - Grid: rows/columns absolute, Auto (largest measured child with span 1), star (share of what is left).
//  - AbsoluteLayout: LayoutBounds with LayoutFlags (proportional x/y place the child in the free space:
//    (width - childWidth) * x; proportional width/height are fractions; -1 = measured).
//  - ContentView, Frame, ContentPage: the content (or the ControlTemplate's root) fills the area minus Padding.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

        protected abstract void LayoutChildren(double x, double y, double width, double height);

        internal override void LayoutContent()
        {
            var p = Padding;
            LayoutChildren(p.Left, p.Top, Math.Max(0, Width - p.HorizontalThickness), Math.Max(0, Height - p.VerticalThickness));
        }

        /// <summary>Places a child in a region: minus its Margin, sized and aligned by its LayoutOptions.</summary>
        public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region)
        {
            if (child is View v)
            {
                var m = v.Margin;
                region = new Rectangle(region.X + m.Left, region.Y + m.Top, Math.Max(0, region.Width - m.HorizontalThickness), Math.Max(0, region.Height - m.VerticalThickness));
                var h = v.HorizontalOptions.Alignment;
                var vv = v.VerticalOptions.Alignment;
                if (h != LayoutAlignment.Fill || vv != LayoutAlignment.Fill)
                {
                    var req = v.Measure(region.Width, region.Height).Request;
                    if (h != LayoutAlignment.Fill)
                    {
                        double w = Math.Min(req.Width, region.Width);
                        region.X += (region.Width - w) * Factor(h);
                        region.Width = w;
                    }
                    if (vv != LayoutAlignment.Fill)
                    {
                        double hh = Math.Min(req.Height, region.Height);
                        region.Y += (region.Height - hh) * Factor(vv);
                        region.Height = hh;
                    }
                }
            }
            child.Layout(region);
        }

        static double Factor(LayoutAlignment a) => a == LayoutAlignment.Center ? 0.5 : a == LayoutAlignment.End ? 1 : 0;

        /// <summary>Measures the visible logical children stacked on each other (content views).</summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var p = Padding;
            double w = 0, h = 0;
            foreach (var c in LogicalChildren.OfType<VisualElement>().Where(c => c.IsVisible))
            {
                var r = c.Measure(widthConstraint - p.HorizontalThickness, heightConstraint - p.VerticalThickness, MeasureFlags.IncludeMargins).Request;
                w = Math.Max(w, r.Width); h = Math.Max(h, r.Height);
            }
            return new SizeRequest(new Size(w + p.HorizontalThickness, h + p.VerticalThickness));
        }

        internal static double Finite(double v, double fallback) => double.IsInfinity(v) || double.IsNaN(v) ? fallback : v;
    }

    public abstract class Layout<T> : Layout where T : View
    {
        readonly OwnedCollection<T> children;
        protected Layout() { children = new OwnedCollection<T>((c, i) => { AddLogicalChild(c, i); OnAdded(c); }, c => { RemoveLogicalChild(c); OnRemoved(c); }); }
        public IList<T> Children => children;
        protected virtual void OnAdded(T view) { }
        protected virtual void OnRemoved(T view) { }
    }

    [ContentProperty(nameof(Children))]
    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6.0);
        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

        bool Vertical => Orientation == StackOrientation.Vertical;

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var kids = Children.Where(c => c.IsVisible).ToList();
            if (kids.Count == 0) return;
            var lengths = kids.Select(c => Vertical ? c.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height
                                                    : c.Measure(double.PositiveInfinity, height, MeasureFlags.IncludeMargins).Request.Width).ToList();
            double left = (Vertical ? height : width) - lengths.Sum() - Spacing * (kids.Count - 1);
            var expanders = kids.Where(c => (Vertical ? c.VerticalOptions : c.HorizontalOptions).Expands).ToList();
            double pos = Vertical ? y : x;
            for (int i = 0; i < kids.Count; i++)
            {
                double len = lengths[i] + (left > 0 && expanders.Contains(kids[i]) ? left / expanders.Count : 0);
                LayoutChildIntoBoundingRegion(kids[i], Vertical ? new Rectangle(x, pos, width, len) : new Rectangle(pos, y, len, height));
                pos += len + Spacing;
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var p = Padding;
            double w = 0, h = 0;
            var kids = Children.Where(c => c.IsVisible).ToList();
            foreach (var c in kids)
            {
                var r = c.Measure(Vertical ? widthConstraint - p.HorizontalThickness : double.PositiveInfinity,
                                  Vertical ? double.PositiveInfinity : heightConstraint - p.VerticalThickness, MeasureFlags.IncludeMargins).Request;
                if (Vertical) { w = Math.Max(w, r.Width); h += r.Height; } else { h = Math.Max(h, r.Height); w += r.Width; }
            }
            double gaps = Spacing * Math.Max(0, kids.Count - 1);
            if (Vertical) h += gaps; else w += gaps;
            return new SizeRequest(new Size(w + p.HorizontalThickness, h + p.VerticalThickness));
        }
    }

    public sealed class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
        public RowDefinition() { }
    }

    public sealed class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
        public ColumnDefinition() { }
    }

    public sealed class RowDefinitionCollection : List<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

    [ContentProperty(nameof(Children))]
    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6.0);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6.0);

        public static int GetRow(BindableObject b) => (int)b.GetValue(RowProperty);
        public static int GetColumn(BindableObject b) => (int)b.GetValue(ColumnProperty);
        public static int GetRowSpan(BindableObject b) => (int)b.GetValue(RowSpanProperty);
        public static int GetColumnSpan(BindableObject b) => (int)b.GetValue(ColumnSpanProperty);
        public static void SetRow(BindableObject b, int value) => b.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject b, int value) => b.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject b, int value) => b.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject b, int value) => b.SetValue(ColumnSpanProperty, value);

        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        public new IGridList<View> Children { get; }
        public Grid() { Children = new GridList(this); }

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
        }

        sealed class GridList : IGridList<View>
        {
            readonly Grid grid;
            IList<View> Inner => ((Layout<View>)grid).Children;
            public GridList(Grid grid) { this.grid = grid; }
            /// <summary>
            /// Negative left or top values are stored as given, and no span is set, so a span set
            /// earlier on the view stays. Xamarin.Forms throws ArgumentOutOfRangeException for a
            /// negative left or top and gives the view a span of 1 in both directions.
            /// </summary>
            public void Add(View view, int left, int top) { SetColumn(view, left); SetRow(view, top); Inner.Add(view); }
            public void Add(View view, int left, int right, int top, int bottom)
            {
                // Here right <= left or bottom <= top is clamped to a span of 1 (for example left
                // 2, right 2 gives ColumnSpan 1), and a negative left or top passes unchecked.
                // Xamarin.Forms throws ArgumentOutOfRangeException in all these cases instead.
                SetColumn(view, left); SetRow(view, top); SetColumnSpan(view, Math.Max(1, right - left)); SetRowSpan(view, Math.Max(1, bottom - top));
                Inner.Add(view);
            }
            public View this[int index] { get => Inner[index]; set => Inner[index] = value; }
            public int Count => Inner.Count;
            public bool IsReadOnly => false;
            public void Add(View item) => Inner.Add(item);
            public void Clear() => Inner.Clear();
            public bool Contains(View item) => Inner.Contains(item);
            public void CopyTo(View[] array, int arrayIndex) => Inner.CopyTo(array, arrayIndex);
            public IEnumerator<View> GetEnumerator() => Inner.GetEnumerator();
            public int IndexOf(View item) => Inner.IndexOf(item);
            public void Insert(int index, View item) => Inner.Insert(index, item);
            public bool Remove(View item) => Inner.Remove(item);
            public void RemoveAt(int index) => Inner.RemoveAt(index);
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        List<View> Visible => ((Layout<View>)this).Children.Where(c => c.IsVisible).ToList();

        /// <summary>Column widths (or row heights) for the available length (infinite: stars act as Auto).</summary>
        double[] Sizes(bool columns, double available, double[] colWidths)
        {
            var kids = Visible;
            int count = Math.Max(columns ? ColumnDefinitions.Count : RowDefinitions.Count,
                kids.Count == 0 ? 1 : kids.Max(c => columns ? GetColumn(c) + Math.Max(1, GetColumnSpan(c)) : GetRow(c) + Math.Max(1, GetRowSpan(c))));
            count = Math.Max(1, count);
            var defs = Enumerable.Range(0, count).Select(i => columns ? (i < ColumnDefinitions.Count ? ColumnDefinitions[i].Width : GridLength.Star)
                                                                      : (i < RowDefinitions.Count ? RowDefinitions[i].Height : GridLength.Star)).ToArray();
            bool infinite = double.IsInfinity(available);
            var sizes = new double[count];
            double spacing = (columns ? ColumnSpacing : RowSpacing) * (count - 1);
            for (int i = 0; i < count; i++)
            {
                if (defs[i].IsAbsolute) { sizes[i] = defs[i].Value; continue; }
                if (defs[i].IsStar && !infinite) continue;
                foreach (var c in kids.Where(c => (columns ? GetColumn(c) : GetRow(c)) == i && (columns ? GetColumnSpan(c) : GetRowSpan(c)) <= 1))
                {
                    double cw = columns ? double.PositiveInfinity : colWidths == null ? available : Span(colWidths, GetColumn(c), GetColumnSpan(c), ColumnSpacing);
                    var r = c.Measure(cw, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                    sizes[i] = Math.Max(sizes[i], columns ? r.Width : r.Height);
                }
            }
            if (!infinite)
            {
                double stars = defs.Where(d => d.IsStar).Sum(d => d.Value);
                double left = Math.Max(0, available - spacing - sizes.Sum());
                for (int i = 0; i < count; i++) if (defs[i].IsStar && stars > 0) sizes[i] = left * defs[i].Value / stars;
            }
            return sizes;
        }

        static double Span(double[] sizes, int start, int span, double spacing)
        {
            double s = 0;
            int end = Math.Min(sizes.Length, start + Math.Max(1, span));
            for (int i = start; i < end; i++) s += sizes[i];
            return s + spacing * Math.Max(0, end - start - 1);
        }

        static double Offset(double[] sizes, int index, double spacing)
        {
            double s = 0;
            for (int i = 0; i < Math.Min(index, sizes.Length); i++) s += sizes[i] + spacing;
            return s;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var cols = Sizes(true, width, null);
            var rows = Sizes(false, height, cols);
            foreach (var c in Visible)
                LayoutChildIntoBoundingRegion(c, new Rectangle(
                    x + Offset(cols, GetColumn(c), ColumnSpacing), y + Offset(rows, GetRow(c), RowSpacing),
                    Span(cols, GetColumn(c), GetColumnSpan(c), ColumnSpacing), Span(rows, GetRow(c), GetRowSpan(c), RowSpacing)));
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var p = Padding;
            var cols = Sizes(true, double.PositiveInfinity, null);
            if (!double.IsInfinity(widthConstraint) && cols.Sum() + ColumnSpacing * (cols.Length - 1) > widthConstraint - p.HorizontalThickness)
                cols = Sizes(true, widthConstraint - p.HorizontalThickness, null);
            var rows = Sizes(false, double.PositiveInfinity, cols);
            return new SizeRequest(new Size(cols.Sum() + ColumnSpacing * (cols.Length - 1) + p.HorizontalThickness,
                                            rows.Sum() + RowSpacing * (rows.Length - 1) + p.VerticalThickness));
        }
    }

    [ContentProperty(nameof(Children))]
    public class AbsoluteLayout : Layout<View>
    {
        public const double AutoSize = -1;
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, AutoSize, AutoSize));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);

        public static Rectangle GetLayoutBounds(BindableObject b) => (Rectangle)b.GetValue(LayoutBoundsProperty);
        public static void SetLayoutBounds(BindableObject b, Rectangle bounds) => b.SetValue(LayoutBoundsProperty, bounds);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject b) => (AbsoluteLayoutFlags)b.GetValue(LayoutFlagsProperty);
        public static void SetLayoutFlags(BindableObject b, AbsoluteLayoutFlags flags) => b.SetValue(LayoutFlagsProperty, flags);

        Rectangle Region(View c, double width, double height)
        {
            var b = GetLayoutBounds(c);
            var f = GetLayoutFlags(c);
            bool pw = f.HasFlag(AbsoluteLayoutFlags.WidthProportional), ph = f.HasFlag(AbsoluteLayoutFlags.HeightProportional);
            Size req = b.Width < 0 && !pw || b.Height < 0 && !ph ? c.Measure(width, height, MeasureFlags.IncludeMargins).Request : Size.Zero;
            double w = pw ? b.Width * width : b.Width < 0 ? req.Width : b.Width;
            double h = ph ? b.Height * height : b.Height < 0 ? req.Height : b.Height;
            double x = f.HasFlag(AbsoluteLayoutFlags.XProportional) ? (width - w) * b.X : b.X;
            double y = f.HasFlag(AbsoluteLayoutFlags.YProportional) ? (height - h) * b.Y : b.Y;
            return new Rectangle(x, y, w, h);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var c in Children.Where(c => c.IsVisible).ToList())
            {
                var r = Region(c, width, height);
                var m = c.Margin;
                c.Layout(new Rectangle(x + r.X + m.Left, y + r.Y + m.Top, Math.Max(0, r.Width - m.HorizontalThickness), Math.Max(0, r.Height - m.VerticalThickness)));
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double w = 0, h = 0;
            foreach (var c in Children.Where(c => c.IsVisible))
            {
                var f = GetLayoutFlags(c);
                var r = Region(c, Finite(widthConstraint, 0), Finite(heightConstraint, 0));
                if (!f.HasFlag(AbsoluteLayoutFlags.WidthProportional)) w = Math.Max(w, r.Right);
                if (!f.HasFlag(AbsoluteLayoutFlags.HeightProportional)) h = Math.Max(h, r.Bottom);
            }
            return new SizeRequest(new Size(w + Padding.HorizontalThickness, h + Padding.VerticalThickness));
        }
    }

    /// <summary>Content, optionally shown through a ControlTemplate whose ContentPresenter holds it.</summary>
    internal sealed class ContentHost
    {
        readonly Element owner;
        View content, root;
        ControlTemplate template;
        ContentPresenter presenter;
        public ContentHost(Element owner) { this.owner = owner; }

        public void Update(View newContent, ControlTemplate newTemplate)
        {
            if (presenter != null) presenter.Content = null; else if (content != null) owner.RemoveLogicalChild(content);
            if (newTemplate != template && root != null) { owner.RemoveLogicalChild(root); root = null; presenter = null; }
            template = newTemplate;
            content = newContent;
            if (template != null && root == null)
            {
                root = template.CreateContent() as View;
                owner.AddLogicalChild(root);
                presenter = root == null ? null : Find(root);
            }
            if (presenter != null) presenter.Content = content; else if (content != null) owner.AddLogicalChild(content);
        }

        static ContentPresenter Find(Element e) => e as ContentPresenter ?? e.LogicalChildren.Select(Find).FirstOrDefault(p => p != null);
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((ContentView)b).host.Update((View)n, ((ContentView)b).ControlTemplate));
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((ContentView)b).host.Update(((ContentView)b).Content, (ControlTemplate)n));

        readonly ContentHost host;
        public ContentView() { host = new ContentHost(this); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ControlTemplate ControlTemplate { get => (ControlTemplate)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var c in LogicalChildren.OfType<View>().Where(c => c.IsVisible))
                LayoutChildIntoBoundingRegion(c, new Rectangle(x, y, width, height));
        }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty OutlineColorProperty = BindableProperty.Create(nameof(OutlineColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public Frame() { SetStyleValue(PaddingProperty, new Thickness(20), false); }
        public Color OutlineColor { get => (Color)GetValue(OutlineColorProperty); set => SetValue(OutlineColorProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
    }

    /// <summary>Shows the content of the view whose ControlTemplate holds it.</summary>
    public class ContentPresenter : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPresenter), null,
            propertyChanged: (b, o, n) => { var p = (ContentPresenter)b; p.RemoveLogicalChild((View)o); p.AddLogicalChild((View)n); });
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (Content != null && Content.IsVisible) LayoutChildIntoBoundingRegion(Content, new Rectangle(x, y, width, height));
        }
    }

    public class ElementTemplate
    {
        readonly Func<object> factory;
        internal ElementTemplate(Func<object> loadTemplate) { factory = loadTemplate; }
        internal ElementTemplate(Type type) : this(() => Activator.CreateInstance(type)) { }
        public object CreateContent() => factory();
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate(Type type) : base(type) { }
        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate) { }
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate(Type type) : base(type) { }
        public ControlTemplate(Func<object> loadTemplate) : base(loadTemplate) { }
    }
}
