// Stand-in for Xamarin.Forms.Platform.Android (the Android half of Xamarin.Forms), written from the head's calls.
//
// Forms.Init(activity, bundle) sets Forms.Context and Device.PlatformServices over the main looper
// (BeginInvokeOnMainThread posts to it, StartTimer calls back on it, OpenUri is recorded, ScreenSize = Forms.ScreenSize).
// Host hooks (the device, stubs/AndroidHost):
//   Forms.ScreenSize                    the screen in device-independent units (set before start)
//   Forms.TakeOpenedUris()              the addresses the app asked to open since the last call
//   Platform.Render(page)               what showing a page does: a renderer for each element whose type has an
//                                       [assembly: ExportRenderer] (once per element): Element set, OnElementChanged,
//                                       then the element's PropertyChanged forwarded to OnElementPropertyChanged
//   Platform.GetRenderer(element)       that renderer (its Control: the ImageView), or null
//   Platform.GetNativeView(element)     the native view of an element when it has one (a renderer's, or the container
//                                       a platform effect was given), else null
// Platform effects ([assembly: ExportEffect] with ResolutionGroupName, resolved by Xamarin.Forms' EffectRegistry)
// get Container (the renderer, else a view made for the element) and Control (the renderer's Control) when attached.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms
{
    /// <summary>Xamarin.Forms' Android entry point (namespace Xamarin.Forms, as in Xamarin.Forms.Platform.Android.dll).</summary>
    public static class Forms
    {
        static readonly List<string> openedUris = new List<string>();

        public static Context Context { get; private set; }
        public static Size ScreenSize { get; set; } = new Size(360, 640);

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices(Looper.MainLooper);
        }

        public static List<string> TakeOpenedUris()
        {
            lock (openedUris) { var all = openedUris.ToList(); openedUris.Clear(); return all; }
        }

        sealed class PlatformServices : IPlatformServices
        {
            readonly Looper looper;
            public PlatformServices(Looper looper) { this.looper = looper; }
            public void BeginInvokeOnMainThread(Action action) => looper.Post(action);
            public Size ScreenSize => Forms.ScreenSize;
            public void OpenUriAction(Uri uri) { lock (openedUris) openedUris.Add(uri.ToString()); }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => looper.Post(() =>
                {
                    if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan); else timer.Dispose();
                }));
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }
    }

}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AppCompatActivity
    {
        protected void LoadApplication(Application application)
        {
            Application.Current = application ?? throw new ArgumentNullException(nameof(application));
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            static int B(double v) => (int)Math.Round(255 * Math.Max(0, Math.Min(1, v)));
            return new global::Android.Graphics.Color(B(self.R), B(self.G), B(self.B), B(self.A));
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public class ImageRenderer : AViewGroup, IVisualElementRenderer
    {
        public Image Element { get; private set; }
        public ImageView Control { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        AView IVisualElementRenderer.View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= ElementPropertyChanged;
            Element = (Image)element;
            if (Element != null) Element.PropertyChanged += ElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<Image>(old, Element));
        }

        void ElementPropertyChanged(object sender, PropertyChangedEventArgs e) => OnElementPropertyChanged(sender, e);

        protected virtual void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            if (e.NewElement != null && Control == null) Control = new ImageView();
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
    }

    public abstract class PlatformEffect : Effect
    {
        public AViewGroup Container => Element == null ? null : Platform.ContainerFor(Element);
        public AView Control => (Platform.GetRenderer(Element as VisualElement) as ImageRenderer)?.Control;
    }

    public static class Platform
    {
        static readonly ConditionalWeakTable<Element, AView> views = new ConditionalWeakTable<Element, AView>();
        static readonly Dictionary<Type, Type> exported = new Dictionary<Type, Type>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static IVisualElementRenderer GetRenderer(VisualElement element)
            => element != null && views.TryGetValue(element, out var v) ? v as IVisualElementRenderer : null;

        public static AView GetNativeView(Element element) => element != null && views.TryGetValue(element, out var v) ? v : null;

        internal static AViewGroup ContainerFor(Element element) => views.GetValue(element, e => new AViewGroup()) as AViewGroup;

        /// <summary>Shows a page: renderers for the elements whose type has an exported renderer.</summary>
        public static void Render(Element root)
        {
            Scan();
            Walk(root);
        }

        static void Walk(Element e)
        {
            if (e is VisualElement v && !views.TryGetValue(v, out _) && RendererType(v.GetType()) is Type t)
            {
                var renderer = (IVisualElementRenderer)Activator.CreateInstance(t, true);
                views.AddOrUpdate(v, renderer.View);
                renderer.SetElement(v);
            }
            foreach (var c in e.LogicalChildren) Walk(c);
        }

        static Type RendererType(Type type)
        {
            lock (exported)
                for (var t = type; t != null; t = t.BaseType)
                    if (exported.TryGetValue(t, out var r)) return r;
            return null;
        }

        static void Scan()
        {
            var own = AssemblyLoadContext.GetLoadContext(typeof(Platform).Assembly);
            lock (exported)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic || AssemblyLoadContext.GetLoadContext(a) != own || !scanned.Add(a)) continue;
                    try { foreach (var r in a.GetCustomAttributes<ExportRendererAttribute>()) exported[r.Handler] = r.Target; }
                    catch (Exception) { }
                }
        }
    }
}
