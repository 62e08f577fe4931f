// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// pages, the app-wide modal stack, alerts and Application (MainPage, Resources, Properties, lifecycle).
//
// For the platform / device host (public):
//  - Application.SendStart(), SendSleep(), SendResume() run OnStart/OnSleep/OnResume.
//  - The platform calls Application.Current.MainPage.SendAppearing() when it first shows the app; later MainPage
//    changes and modal pushes/pops raise Appearing/Disappearing themselves.
//  - Page.SendAppearing()/SendDisappearing(), Page.SendBackButtonPressed() (true = the page handled it).
//  - Application events ModalPushed/ModalPopped (args carry the page: Modal), raised after the stack changed.
//  - Page.DisplayAlert sends MessagingCenter.Send(page, "Xamarin.SendAlert", AlertArguments) and awaits
//    AlertArguments.Result; the platform answers with AlertArguments.SetResult(bool) (true = accept).
//    With no subscriber the alert completes at once with false.
//  - Properties are kept in "PropertyStore.forms" in Environment.SpecialFolder.Personal (created if missing;
//    on .NET for Linux that folder is $HOME/Documents, the XDG documents folder).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        public const string AlertSignalName = "Xamarin.SendAlert";
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;
        internal bool HasAppeared { get; private set; }

        public void SendAppearing()
        {
            if (HasAppeared) return;
            HasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        public void SendDisappearing()
        {
            if (!HasAppeared) return;
            HasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlert(title, message, null, cancel);

        /// <summary>
        /// Any cancel text is accepted here, null or empty included; Xamarin.Forms throws
        /// ArgumentNullException when cancel is null or empty.
        /// </summary>
        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var args = new AlertArguments(title, message, accept, cancel);
            if (!MessagingCenter.HasSubscribers<Page, AlertArguments>(AlertSignalName)) args.SetResult(false);
            else MessagingCenter.Send(this, AlertSignalName, args);
            return args.Result.Task;
        }

        internal override void LayoutContent()
        {
            var p = Padding;
            foreach (var c in LogicalChildren.OfType<VisualElement>().Where(c => c.IsVisible))
            {
                var r = new Rectangle(p.Left, p.Top, Math.Max(0, Width - p.HorizontalThickness), Math.Max(0, Height - p.VerticalThickness));
                if (c is Page) c.Layout(new Rectangle(0, 0, Width, Height)); else Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(c, r);
            }
        }
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((ContentPage)b).host.Update((View)n, ((ContentPage)b).ControlTemplate));
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((ContentPage)b).host.Update(((ContentPage)b).Content, (ControlTemplate)n));

        readonly ContentHost host;
        public ContentPage() { host = new ContentHost(this); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ControlTemplate ControlTemplate { get => (ControlTemplate)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }
    }

    /// <summary>Pages side by side; the first child becomes CurrentPage (again when the current one is removed).</summary>
    public abstract class MultiPage<T> : Page where T : Page
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(MultiPage<T>), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => { var m = (MultiPage<T>)b; if (n is T p && m.children.Contains(p)) m.CurrentPage = p; });
        readonly OwnedCollection<T> children;
        T current;

        protected MultiPage()
        {
            children = new OwnedCollection<T>(
                (p, i) => { AddLogicalChild(p, i); if (current == null) CurrentPage = p; },
                p => { RemoveLogicalChild(p); if (p == current) CurrentPage = children.FirstOrDefault(); });
        }

        public IList<T> Children => children;
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public event EventHandler CurrentPageChanged;

        public T CurrentPage
        {
            get => current;
            set
            {
                if (current == value) return;
                var old = current;
                current = value;
                if (value != null) SelectedItem = value;
                if (HasAppeared) { old?.SendDisappearing(); value?.SendAppearing(); }
                OnPropertyChanged(nameof(CurrentPage));
                OnCurrentPageChanged();
                CurrentPageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual void OnCurrentPageChanged() { }

        protected override void OnAppearing() { base.OnAppearing(); current?.SendAppearing(); }
        protected override void OnDisappearing() { current?.SendDisappearing(); base.OnDisappearing(); }
        protected override bool OnBackButtonPressed() => current?.SendBackButtonPressed() ?? false;
    }

    public class CarouselPage : MultiPage<ContentPage> { }

    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
    }

    public class ModalPushedEventArgs : EventArgs { public Page Modal { get; } public ModalPushedEventArgs(Page modal) { Modal = modal; } }
    public class ModalPoppedEventArgs : EventArgs { public Page Modal { get; } public ModalPoppedEventArgs(Page modal) { Modal = modal; } }

    /// <summary>The one modal stack of the app (MainPage is below it and not in it).</summary>
    internal sealed class NavigationImpl : INavigation
    {
        public static readonly NavigationImpl Instance = new NavigationImpl();
        readonly List<Page> stack = new List<Page>();

        public void Reset() { lock (stack) stack.Clear(); }
        public IReadOnlyList<Page> ModalStack { get { lock (stack) return stack.ToArray(); } }
        Page Top { get { lock (stack) return stack.LastOrDefault() ?? Application.Current?.MainPage; } }

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        /// <summary>
        /// The animated flag is ignored and the returned task is already complete: the page has
        /// appeared and ModalPushed has been raised before this returns. In Xamarin.Forms the
        /// platform performs the push and the task completes when it has finished.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated)
        {
            var app = Application.Current;
            var below = Top;
            page.Parent = app;
            lock (stack) stack.Add(page);
            below?.SendDisappearing();
            page.SendAppearing();
            app?.OnModalPushed(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        /// <summary>
        /// As with the push, animated is ignored and the task is complete on return, with
        /// ModalPopped already raised.
        /// </summary>
        public Task<Page> PopModalAsync(bool animated)
        {
            Page page;
            lock (stack) page = stack.LastOrDefault();
            if (page == null) return Task.FromResult<Page>(null);
            var app = Application.Current;
            lock (stack) stack.Remove(page);
            page.SendDisappearing();
            Top?.SendAppearing();
            page.Parent = null;
            app?.OnModalPopped(page);
            return Task.FromResult(page);
        }
    }

    public class Application : Element
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources = new ResourceDictionary();
        ConcurrentDictionary<string, object> properties;
        readonly object saveLock = new object();

        public Application()
        {
            current = this;
            NavigationImpl.Instance.Reset();
        }

        public static Application Current { get => current; set => current = value; }

        public event EventHandler<ModalPushedEventArgs> ModalPushed;
        public event EventHandler<ModalPoppedEventArgs> ModalPopped;

        internal void OnModalPushed(Page page) => ModalPushed?.Invoke(this, new ModalPushedEventArgs(page));
        internal void OnModalPopped(Page page) => ModalPopped?.Invoke(this, new ModalPoppedEventArgs(page));

        public Page MainPage
        {
            get => mainPage;
            // A null MainPage is accepted here and only leaves nothing shown; Xamarin.Forms throws
            // ArgumentNullException when MainPage is set to null.
            set
            {
                if (mainPage == value) return;
                var old = mainPage;
                bool shown = old != null && old.HasAppeared;
                mainPage = value;
                if (value != null) value.Parent = this;
                if (shown) { old.SendDisappearing(); if (NavigationImpl.Instance.ModalStack.Count == 0) value?.SendAppearing(); }
                if (old != null && old.Parent == this) old.Parent = null;
                OnPropertyChanged();
            }
        }

        public ResourceDictionary Resources
        {
            get => resources;
            set { resources = value ?? new ResourceDictionary(); VisualElement.RefreshImplicitStyles(this); }
        }

        public INavigation Navigation => NavigationImpl.Instance;

        // ---- lifecycle, called by the platform ----
        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }
        public void SendStart() => OnStart();
        /// <summary>
        /// Only OnSleep runs here. In Xamarin.Forms going to sleep also saves Properties through
        /// SavePropertiesAsync, so here values reach the file only when the app calls
        /// SavePropertiesAsync itself.
        /// </summary>
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();

        // ---- Properties ----
        // the personal folder when the app was created: a device may point HOME elsewhere later
        readonly string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "PropertyStore.forms");

        /// <summary>Values kept across runs by SavePropertiesAsync: string, bool, int, long, double, float, DateTime,
        /// null come back with their type; other values are kept as their string.</summary>
        public IDictionary<string, object> Properties
        {
            get
            {
                if (properties == null)
                    lock (saveLock)
                        if (properties == null) properties = Load();
                return properties;
            }
        }

        ConcurrentDictionary<string, object> Load()
        {
            var d = new ConcurrentDictionary<string, object>();
            try
            {
                if (!File.Exists(StorePath)) return d;
                using (var r = new BinaryReader(File.OpenRead(StorePath)))
                {
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        var key = r.ReadString();
                        switch (r.ReadByte())
                        {
                            case 0: d[key] = null; break;
                            case 1: d[key] = r.ReadString(); break;
                            case 2: d[key] = r.ReadBoolean(); break;
                            case 3: d[key] = r.ReadInt32(); break;
                            case 4: d[key] = r.ReadInt64(); break;
                            case 5: d[key] = r.ReadDouble(); break;
                            case 6: d[key] = r.ReadSingle(); break;
                            case 7: d[key] = DateTime.FromBinary(r.ReadInt64()); break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return d;
        }

        public Task SavePropertiesAsync()
        {
            var snapshot = Properties.ToArray();
            lock (saveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                var tmp = StorePath + ".tmp";
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(snapshot.Length);
                    foreach (var kv in snapshot)
                    {
                        w.Write(kv.Key);
                        switch (kv.Value)
                        {
                            case null: w.Write((byte)0); break;
                            case bool b: w.Write((byte)2); w.Write(b); break;
                            case int i: w.Write((byte)3); w.Write(i); break;
                            case long l: w.Write((byte)4); w.Write(l); break;
                            case double db: w.Write((byte)5); w.Write(db); break;
                            case float f: w.Write((byte)6); w.Write(f); break;
                            case DateTime dt: w.Write((byte)7); w.Write(dt.ToBinary()); break;
                            default: w.Write((byte)1); w.Write(Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture)); break;
                        }
                    }
                }
                File.Move(tmp, StorePath, true);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Xamarin.Forms.Internals
{
    /// <summary>An alert the platform shows; it answers with SetResult (true = the accept button).</summary>
    public class AlertArguments
    {
        public AlertArguments(string title, string message, string accept, string cancel)
        { Title = title; Message = message; Accept = accept; Cancel = cancel; }
        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }
        public TaskCompletionSource<bool> Result { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public void SetResult(bool result) => Result.TrySetResult(result);
    }
}
