// Stand-in for Xamarin.Forms (written from the project's calls, not from Xamarin's sources):
// Device and its platform hooks, MessagingCenter, DependencyService, Command, animations.
//
// Platform hooks (set by the Android stand-in in Forms.Init):
//   Device.PlatformServices = an Xamarin.Forms.Internals.IPlatformServices:
//     BeginInvokeOnMainThread(Action)  - queue the action on the UI loop (always queued, in order, also when
//                                        called on the UI thread); the UI thread's SynchronizationContext should
//                                        post to the same loop so that awaits resume there;
//     StartTimer(TimeSpan, Func<bool>) - call back on the UI loop after each interval while it returns true;
//     OpenUriAction(Uri)               - what Device.OpenUri does (the host shows/records the address);
//     ScreenSize                       - the screen in device-independent units.
//   While PlatformServices is null (tests, no platform): BeginInvokeOnMainThread runs the action at once,
//   StartTimer uses a pool timer, OpenUri does nothing.
//   Animations end at once at their final values; Animate posts callback(1.0) and finished(1.0, false) to the UI loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Internals
{
    /// <summary>
    /// Runs without any platform attached, always reports Android as the platform and drops some of
    /// the argument checks Xamarin.Forms makes; where a member here acts otherwise than in
    /// Xamarin.Forms, the difference is noted at that member.
    /// </summary>
    public interface IPlatformServices
    {
        void BeginInvokeOnMainThread(Action action);
        void StartTimer(TimeSpan interval, Func<bool> callback);
        void OpenUriAction(Uri uri);
        Size ScreenSize { get; }
    }
}

namespace Xamarin.Forms
{
    public static class Device
    {
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        /// <summary>
        /// Reading this gives null until a platform assigns it. In Xamarin.Forms, reading
        /// Device.PlatformServices before Forms.Init throws InvalidOperationException, so the null
        /// fallbacks in this class have no counterpart there.
        /// </summary>
        public static IPlatformServices PlatformServices { get; set; }
        /// <summary>
        /// Always Android in this stub; in Xamarin.Forms the obsolete Device.OS reports the
        /// platform the app actually runs on.
        /// </summary>
        public static TargetPlatform OS => TargetPlatform.Android;

        public static void BeginInvokeOnMainThread(Action action)
        {
            var p = PlatformServices;
            if (p == null) action(); else p.BeginInvokeOnMainThread(action);
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var p = PlatformServices;
            if (p != null) { p.StartTimer(interval, callback); return; }
            Timer t = null;
            t = new Timer(_ =>
            {
                if (callback()) t.Change(interval, Timeout.InfiniteTimeSpan);
                else { lock (timers) timers.Remove(t); t.Dispose(); }
            });
            lock (timers) timers.Add(t);
            t.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public static void OpenUri(Uri uri) => PlatformServices?.OpenUriAction(uri);

        [Obsolete("Legacy")]
        public static T OnPlatform<T>(T iOS, T Android, T WinPhone) => Android;

        [Obsolete("Legacy")]
        public static void OnPlatform(Action iOS = null, Action Android = null, Action WinPhone = null, Action Default = null)
            => (Android ?? Default)?.Invoke();

        /// <summary>Android's named font sizes.</summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes = false)
            => size switch { NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, _ => 14 };
    }

    /// <summary>Messages by name and sender type, delivered at once on the sender's thread. Subscribers are held
    /// weakly (a callback that captures nothing but the subscriber does not keep it alive).</summary>
    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public WeakReference WeakTarget;
            public Delegate Strong;
            public MethodInfo Method;
            public object Source;

            public bool TryInvoke(object sender, object[] args)
            {
                if (!Subscriber.IsAlive) return false;
                if (Source != null && !ReferenceEquals(Source, sender)) return true;
                if (Strong != null) { Strong.DynamicInvoke(args); return true; }
                var target = WeakTarget.Target;
                if (target == null) return false;
                Method.Invoke(target, args);
                return true;
            }
        }

        static readonly Dictionary<(string, Type, Type), List<Subscription>> subscriptions = new Dictionary<(string, Type, Type), List<Subscription>>();

        static void Add(object subscriber, string message, Type sender, Type args, Delegate callback, object source)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var s = new Subscription { Subscriber = new WeakReference(subscriber), Source = source, Method = callback.Method };
            if (callback.Target != null && ReferenceEquals(callback.Target, subscriber)) s.WeakTarget = new WeakReference(callback.Target);
            else s.Strong = callback;
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue((message, sender, args), out var list)) subscriptions[(message, sender, args)] = list = new List<Subscription>();
                list.Add(s);
            }
        }

        static void Deliver(string message, Type sender, Type argsType, object senderObj, object[] args)
        {
            Subscription[] copy;
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue((message, sender, argsType), out var list)) return;
                copy = list.ToArray();
            }
            foreach (var s in copy)
            {
                bool current;
                lock (subscriptions) current = subscriptions.TryGetValue((message, sender, argsType), out var l) && l.Contains(s);
                if (!current) continue; // unsubscribed by an earlier callback
                if (!s.TryInvoke(senderObj, args))
                    lock (subscriptions) subscriptions[(message, sender, argsType)].Remove(s);
            }
        }

        static void Remove(object subscriber, string message, Type sender, Type args)
        {
            lock (subscriptions)
                if (subscriptions.TryGetValue((message, sender, args), out var list))
                    list.RemoveAll(s => !s.Subscriber.IsAlive || ReferenceEquals(s.Subscriber.Target, subscriber));
        }

        internal static bool HasSubscribers<TSender, TArgs>(string message)
        {
            lock (subscriptions)
                return subscriptions.TryGetValue((message, typeof(TSender), typeof(TArgs)), out var l) && l.Any(s => s.Subscriber.IsAlive);
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
            => Add(subscriber, message, typeof(TSender), null, callback, source);

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
            => Add(subscriber, message, typeof(TSender), typeof(TArgs), callback, source);

        public static void Send<TSender>(TSender sender, string message) where TSender : class
            => Deliver(message, typeof(TSender), null, sender, new object[] { sender });

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
            => Deliver(message, typeof(TSender), typeof(TArgs), sender, new object[] { sender, args });

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
            => Remove(subscriber, message, typeof(TSender), null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
            => Remove(subscriber, message, typeof(TSender), typeof(TArgs));
    }

    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    /// <summary>Platform services: registered by the head (Register) or declared by [assembly: Dependency(typeof(X))]
    /// in any loaded assembly; Get returns one instance per requested type.</summary>
    public static class DependencyService
    {
        static readonly Dictionary<Type, Type> registered = new Dictionary<Type, Type>();
        static readonly List<Type> declared = new List<Type>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void Register<T>() where T : class => Register(typeof(T), typeof(T));
        public static void Register<T, TImpl>() where T : class where TImpl : class, T => Register(typeof(T), typeof(TImpl));

        static void Register(Type service, Type impl)
        {
            lock (registered) { registered[service] = impl; instances.Remove(service); }
        }

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (registered)
            {
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out var inst)) return (T)inst;
                if (!registered.TryGetValue(typeof(T), out var impl))
                {
                    Scan();
                    impl = registered.Values.Concat(declared).FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                }
                if (impl == null) return null;
                var obj = (T)Activator.CreateInstance(impl, true);
                if (fetchTarget == DependencyFetchTarget.GlobalInstance) instances[typeof(T)] = obj;
                return obj;
            }
        }

        static void Scan()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic || !scanned.Add(a)) continue;
                try { declared.AddRange(a.GetCustomAttributes<DependencyAttribute>().Select(d => d.Implementor)); }
                catch (Exception) { }
            }
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        public Command(Action<object> execute) { this.execute = execute ?? throw new ArgumentNullException(nameof(execute)); }
        public Command(Action execute) : this(o => execute()) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        /// <summary>
        /// A null canExecute is accepted here and leaves CanExecute always true, while
        /// Xamarin.Forms throws ArgumentNullException for it.
        /// </summary>
        public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute) { this.canExecute = canExecute; }
        /// <summary>
        /// As above, a null canExecute is skipped here, where Xamarin.Forms throws
        /// ArgumentNullException.
        /// </summary>
        public Command(Action execute, Func<bool> canExecute) : this(execute) { if (canExecute != null) this.canExecute = o => canExecute(); }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);
        public void Execute(object parameter) => execute(parameter);
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute) : base(o => execute(Cast(o))) { }
        public Command(Action<T> execute, Func<T, bool> canExecute) : base(o => execute(Cast(o)), o => canExecute(Cast(o))) { }
        /// <summary>
        /// A parameter that is not a T is converted through TypeConversion.To here. Xamarin.Forms
        /// instead skips execute and reports CanExecute false for such a parameter.
        /// </summary>
        static T Cast(object o) => o is T t ? t : (T)TypeConversion.To(o, typeof(T));
    }

    /// <summary>Animations end at once at their final values; the Tasks complete with false (not cancelled).</summary>
    public static class ViewExtensions
    {
        static readonly Task<bool> Done = Task.FromResult(false);
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) { view.Opacity = opacity; return Done; }
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null)
        { view.TranslationX = x; view.TranslationY = y; return Done; }
        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.Scale = scale; return Done; }
        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.Rotation = rotation; return Done; }
    }

    public static class AnimationExtensions
    {
        public static void Animate(this IAnimatable self, string name, Action<double> callback, uint rate = 16, uint length = 250,
            Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
            => Device.BeginInvokeOnMainThread(() => { callback?.Invoke(1.0); finished?.Invoke(1.0, false); });
    }
}
