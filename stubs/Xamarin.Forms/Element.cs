// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// the element tree (Element, VisualElement, View), resources, styles, effects and attributes.
//
// For the device host (public):
//  - Element.LogicalChildren: the children an element shows, in order (layout Children, Content or the
//    ControlTemplate's root, a ContentPresenter's content, ListView/TableView cells, ViewCell.View,
//    CarouselPage pages). Gesture recognizers are not in it: read View.GestureRecognizers.
//  - VisualElement.Layout(Rectangle): gives an element its bounds and lays out its children (see Layouts.cs);
//    VisualElement.Measure(w, h, flags) returns the size the element asks for.
//  - Effects attach when added to Element.Effects; a RoutingEffect resolves its platform effect through
//    Xamarin.Forms.Internals.EffectRegistry, which reads [assembly: ResolutionGroupName] + [assembly: ExportEffect].
//    Effect.SendAttached(Element)/SendDetached() run OnAttached/OnDetached.
// For derived classes (e.g. the Syncfusion stand-in): AddLogicalChild/RemoveLogicalChild for child elements,
// RegisterBindableChild/UnregisterBindableChild for other BindableObjects (chart axes, series) that follow the
// element's BindingContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Builds the element tree with several departures from Xamarin.Forms: effects attach as soon
    /// as they are added, the default measure is a fixed size instead of the platform's, name
    /// lookup goes on through outer scopes, and a second implicit style for a type replaces the
    /// first. Each departure is noted at its member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public string Name { get; }
        public ContentPropertyAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public Type Implementor { get; }
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public Type Handler { get; }
        public Type Target { get; }
        public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportEffectAttribute : Attribute
    {
        public Type EffectType { get; }
        public string Id { get; }
        public ExportEffectAttribute(Type effectType, string uniqueName) { EffectType = effectType; Id = uniqueName; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResolutionGroupNameAttribute : Attribute
    {
        public string ShortName { get; }
        public ResolutionGroupNameAttribute(string name) { ShortName = name; }
    }

    /// <summary>A list that tells its owner about every item added or removed.</summary>
    internal sealed class OwnedCollection<T> : ObservableCollection<T>
    {
        readonly Action<T, int> added;
        readonly Action<T> removed;
        public OwnedCollection(Action<T, int> added, Action<T> removed) { this.added = added; this.removed = removed; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); added(item, index); }
        protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); removed(old); }
        protected override void SetItem(int index, T item) { var old = this[index]; base.SetItem(index, item); removed(old); added(item, index); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var o in old) removed(o); }
    }

    public abstract class Element : BindableObject
    {
        Element parent;
        readonly List<Element> logical = new List<Element>();
        readonly List<BindableObject> bindableChildren = new List<BindableObject>();
        internal Dictionary<string, object> NameScope;
        OwnedCollection<Effect> effects;

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                parent = value;
                SetInheritedBindingContext(this, value?.BindingContext);
                OnParentSet();
                OnPropertyChanged(nameof(Parent));
                VisualElement.RefreshImplicitStyles(this);
            }
        }

        /// <summary>The children this element shows, in order (a snapshot).</summary>
        public IReadOnlyList<Element> LogicalChildren { get { lock (logical) return logical.ToArray(); } }

        protected internal void AddLogicalChild(Element child, int index = -1)
        {
            if (child == null) return;
            lock (logical)
            {
                if (logical.Contains(child)) return;
                if (index < 0 || index > logical.Count) logical.Add(child); else logical.Insert(index, child);
            }
            child.Parent = this;
            Generation++;
            OnChildAdded(child);
        }

        protected internal void RemoveLogicalChild(Element child)
        {
            bool removed;
            lock (logical) removed = child != null && logical.Remove(child);
            if (!removed) return;
            if (child.parent == this) child.Parent = null;
            Generation++;
            OnChildRemoved(child);
        }

        /// <summary>Makes the logical children exactly this list (used by lists and tables).</summary>
        internal void SyncLogicalChildren(IList<Element> children)
        {
            foreach (var old in LogicalChildren.Where(c => !children.Contains(c))) RemoveLogicalChild(old);
            foreach (var c in children) AddLogicalChild(c);
            lock (logical) { logical.Clear(); logical.AddRange(children); }
        }

        /// <summary>A BindableObject that is not a logical child but follows this element's BindingContext.</summary>
        protected internal void RegisterBindableChild(BindableObject child)
        {
            if (child == null) return;
            lock (bindableChildren) if (!bindableChildren.Contains(child)) bindableChildren.Add(child);
            SetInheritedBindingContext(child, BindingContext);
        }

        protected internal void UnregisterBindableChild(BindableObject child)
        {
            bool removed;
            lock (bindableChildren) removed = bindableChildren.Remove(child);
            if (removed) SetInheritedBindingContext(child, null);
        }

        protected virtual void OnChildAdded(Element child) { }
        protected virtual void OnChildRemoved(Element child) { }
        protected virtual void OnParentSet() { }

        protected override void OnBindingContextChanged()
        {
            var ctx = BindingContext;
            foreach (var c in LogicalChildren) SetInheritedBindingContext(c, ctx);
            BindableObject[] extra;
            lock (bindableChildren) extra = bindableChildren.ToArray();
            foreach (var b in extra)
                if (!(b is Element e) || e.parent == this) SetInheritedBindingContext(b, ctx);
            base.OnBindingContextChanged();
        }

        /// <summary>
        /// Each effect is attached the moment it is added, whether or not anything renders the
        /// element. Xamarin.Forms attaches effects only once the element has a platform renderer,
        /// and attaches the pending ones at that point.
        /// </summary>
        public IList<Effect> Effects => effects ?? (effects = new OwnedCollection<Effect>((e, i) => e.SendAttached(this), e => e.SendDetached()));

        /// <summary>The object named so (x:Name) in this element's XAML, or in that of an ancestor.</summary>
        public object FindByName(string name)
        {
            // The search goes on through every ancestor's name scope and ends in null.
            // Xamarin.Forms looks only in the nearest name scope and throws
            // InvalidOperationException when the element is in none.
            for (var e = this; e != null; e = e.parent)
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out var v)) return v;
            return null;
        }

        /// <summary>Resources of this element and its ancestors, then Application.Current.Resources.</summary>
        internal bool TryFindResource(string key, out object value)
        {
            for (var e = this; e != null; e = e.parent)
            {
                var res = e is VisualElement ve ? ve.OwnResources : (e as Application)?.Resources;
                if (res != null && res.TryGetValue(key, out value)) return true;
            }
            value = null;
            var app = Application.Current;
            return app != null && app.Resources.TryGetValue(key, out value);
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    public interface IAnimatable
    {
        void BatchBegin();
        void BatchCommit();
    }

    public class VisualElement : Element, IAnimatable
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty RotationYProperty = BindableProperty.Create(nameof(RotationY), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0.0);
        public static readonly BindableProperty AnchorXProperty = BindableProperty.Create(nameof(AnchorX), typeof(double), typeof(VisualElement), 0.5);
        public static readonly BindableProperty AnchorYProperty = BindableProperty.Create(nameof(AnchorY), typeof(double), typeof(VisualElement), 0.5);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null,
            propertyChanged: (b, o, n) => ((VisualElement)b).StyleChanged((Style)o));

        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double RotationY { get => (double)GetValue(RotationYProperty); set => SetValue(RotationYProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
        public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        ResourceDictionary resources;
        internal ResourceDictionary OwnResources => resources;
        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set { resources = value; RefreshImplicitStyles(this); }
        }

        public INavigation Navigation => NavigationImpl.Instance;

        // ---- styles ----
        Style implicitStyle;

        void StyleChanged(Style old)
        {
            (old ?? implicitStyle)?.Unapply(this);
            implicitStyle = null;
            if (Style != null) Style.Apply(this); else UpdateImplicitStyle();
        }

        void UpdateImplicitStyle()
        {
            if (Style != null) return;
            Style found = null;
            if (TryFindResource(GetType().FullName, out var v) && v is Style s && s.TargetType == GetType()) found = s;
            if (found == implicitStyle) return;
            implicitStyle?.Unapply(this);
            implicitStyle = found;
            found?.Apply(this);
        }

        internal static void RefreshImplicitStyles(Element e)
        {
            if (ResourceDictionary.ImplicitStyleCount == 0) return;
            if (e is VisualElement ve) ve.UpdateImplicitStyle();
            foreach (var c in e.LogicalChildren) RefreshImplicitStyles(c);
        }

        // ---- sizes and layout ----
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; } = -1;
        public double Height { get; private set; } = -1;
        public Rectangle Bounds => new Rectangle(X, Y, Width, Height);
        public event EventHandler SizeChanged;

        int measureGeneration = -1;
        (double, double, MeasureFlags) measureKey;
        SizeRequest measured;

        /// <summary>The size the element asks for within the constraints (WidthRequest/HeightRequest win).</summary>
        public SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            if (!IsVisible) return new SizeRequest(Size.Zero);
            if (measureGeneration == Generation && measureKey == (widthConstraint, heightConstraint, flags)) return measured;
            var m = (flags & MeasureFlags.IncludeMargins) != 0 && this is View v ? v.Margin : default;
            double wr = WidthRequest, hr = HeightRequest;
            double wc = widthConstraint - m.HorizontalThickness, hc = heightConstraint - m.VerticalThickness;
            if (wr >= 0) wc = Math.Min(wc, wr);
            if (hr >= 0) hc = Math.Min(hc, hr);
            // The default OnMeasure here asks for a fixed 40x40. In Xamarin.Forms the default
            // comes from the native size the platform reports for the control.
            var r = OnMeasure(Math.Max(0, wc), Math.Max(0, hc)).Request;
            double w = wr >= 0 ? wr : r.Width, h = hr >= 0 ? hr : Math.Max(r.Height, MinimumHeightRequest);
            measured = new SizeRequest(new Size(w + m.HorizontalThickness, h + m.VerticalThickness));
            measureKey = (widthConstraint, heightConstraint, flags);
            measureGeneration = Generation;
            return measured;
        }

        /// <summary>Overridable measure; the default asks for 40x40 (within the constraints).</summary>
        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(Math.Min(40, widthConstraint), Math.Min(40, heightConstraint)));

        static int layoutDepth;

        /// <summary>Sets the bounds (relative to the parent) and lays out the children. Called on a page by the platform:
        /// the pass is repeated (up to 10 times) while it changed the tree, so content built by SizeChanged handlers
        /// gets its bounds within the same call.</summary>
        public void Layout(Rectangle bounds)
        {
            bool root = this is Page && layoutDepth == 0;
            for (int pass = 0; pass < (root ? 10 : 1); pass++)
            {
                int gen = Generation;
                layoutDepth++;
                try { LayoutOnce(bounds); }
                finally { layoutDepth--; }
                if (gen == Generation) break;
            }
        }

        void LayoutOnce(Rectangle b)
        {
            bool sized = b.Width != Width || b.Height != Height;
            if (b.X != X) { X = b.X; OnPropertyChanged(nameof(X)); }
            if (b.Y != Y) { Y = b.Y; OnPropertyChanged(nameof(Y)); }
            if (b.Width != Width) { Width = b.Width; OnPropertyChanged(nameof(Width)); }
            if (b.Height != Height) { Height = b.Height; OnPropertyChanged(nameof(Height)); }
            if (sized) OnSizeAllocated(Width, Height);
            LayoutContent();
            if (sized) SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSizeAllocated(double width, double height) { }

        /// <summary>Lays out the children within the current bounds.</summary>
        internal virtual void LayoutContent() { }

        /// <summary>
        /// Both do nothing in this stub. In Xamarin.Forms they nest a batch count and raise
        /// BatchCommitted when the outermost BatchCommit brings that count back to zero.
        /// </summary>
        public void BatchBegin() { }
        public void BatchCommit() { }
    }

    public interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }

        OwnedCollection<IGestureRecognizer> gestures;
        public IList<IGestureRecognizer> GestureRecognizers => gestures ?? (gestures = new OwnedCollection<IGestureRecognizer>(
            (g, i) => { if (g is Element e) e.Parent = this; if (g is BindableObject b) RegisterBindableChild(b); },
            g => { if (g is BindableObject b) UnregisterBindableChild(b); if (g is Element e && e.Parent == this) e.Parent = null; }));
    }

    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>();
        internal static int ImplicitStyleCount;

        public void Add(string key, object value) { lock (items) items.Add(key, value); }

        /// <summary>An implicit style: keyed by its TargetType, applied to elements of exactly that type below.</summary>
        public void Add(Style style)
        {
            // A second implicit style for the same TargetType silently replaces the first here.
            // Xamarin.Forms adds it under the same key and throws ArgumentException because the
            // key is already present.
            lock (items) items[style.TargetType.FullName] = style;
            System.Threading.Interlocked.Increment(ref ImplicitStyleCount);
        }

        public object this[string key]
        {
            get { lock (items) return items.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary."); }
            set { lock (items) items[key] = value; }
        }
        public bool TryGetValue(string key, out object value) { lock (items) return items.TryGetValue(key, out value); }
        public bool ContainsKey(string key) { lock (items) return items.ContainsKey(key); }
        public bool Remove(string key) { lock (items) return items.Remove(key); }
        public void Clear() { lock (items) items.Clear(); }
        public int Count { get { lock (items) return items.Count; } }
        public ICollection<string> Keys { get { lock (items) return items.Keys.ToList(); } }
        public ICollection<object> Values { get { lock (items) return items.Values.ToList(); } }
        public bool IsReadOnly => false;
        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<string, object> item) => TryGetValue(item.Key, out var v) && Equals(v, item.Value);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { lock (items) ((ICollection<KeyValuePair<string, object>>)items).CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { lock (items) return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Style
    {
        public Style(Type targetType) { TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType)); }
        public Type TargetType { get; }
        public Style BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        IEnumerable<Setter> All => (BasedOn?.All ?? Enumerable.Empty<Setter>()).Concat(Setters);

        internal void Apply(BindableObject target)
        {
            foreach (var s in All.Where(s => s.Property != null)) target.SetStyleValue(s.Property, s.Value, false);
        }

        internal void Unapply(BindableObject target)
        {
            foreach (var s in All.Where(s => s.Property != null)) target.SetStyleValue(s.Property, null, true);
        }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    public abstract class Effect
    {
        public Element Element { get; private set; }
        public bool IsAttached { get; private set; }
        public string ResolveId { get; protected set; }

        protected abstract void OnAttached();
        protected abstract void OnDetached();

        /// <summary>Attaches the effect to an element (run when it is added to Element.Effects).</summary>
        public void SendAttached(Element element)
        {
            if (IsAttached) return;
            Element = element;
            IsAttached = true;
            OnAttached();
        }

        public void SendDetached()
        {
            if (!IsAttached) return;
            OnDetached();
            IsAttached = false;
            Element = null;
        }
    }

    /// <summary>A shared effect that routes to the platform effect exported under its id ("Group.Name"), if any.</summary>
    public class RoutingEffect : Effect
    {
        readonly Effect inner;
        protected RoutingEffect(string effectId)
        {
            ResolveId = effectId;
            inner = EffectRegistry.Resolve(effectId);
        }
        public Effect PlatformEffect => inner;
        protected override void OnAttached() => inner?.SendAttached(Element);
        protected override void OnDetached() => inner?.SendDetached();
    }
}

namespace Xamarin.Forms.Internals
{
    /// <summary>Platform effects by id "ResolutionGroupName.ExportEffectName", read from the loaded assemblies
    /// on first use (and again when assemblies were loaded since); the platform may also Register them itself.</summary>
    public static class EffectRegistry
    {
        static readonly Dictionary<string, Type> effects = new Dictionary<string, Type>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static void Register(string resolveId, Type effectType) { lock (effects) effects[resolveId] = effectType; }

        public static Effect Resolve(string resolveId)
        {
            Type t;
            lock (effects)
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!scanned.Add(a) || a.IsDynamic) continue;
                    try
                    {
                        var group = a.GetCustomAttribute<ResolutionGroupNameAttribute>()?.ShortName;
                        foreach (var e in a.GetCustomAttributes<ExportEffectAttribute>())
                            effects[group == null ? e.Id : group + "." + e.Id] = e.EffectType;
                    }
                    catch (Exception) { }
                }
                effects.TryGetValue(resolveId ?? "", out t);
            }
            return t == null ? null : (Effect)Activator.CreateInstance(t, true);
        }
    }
}
