// Stand-in for Mono.Android (Android.*, Java.*) and Xamarin.Android.Support (Android.Support.V7.App), written from
// the calls of the head (ManagerAPP.Droid), not from Android's sources.
//
// Host hooks (the device that runs the head, stubs/AndroidHost):
//   Looper.PrepareMainLooper()      starts the main looper: one UI thread running posted actions in order; its
//                                   SynchronizationContext posts to the same queue (awaits resume there).
//   looper.Post / Run / WaitIdle / Quit, looper.Crashed (exceptions thrown by posted actions, as Android's crash)
//   ActivityThread.Launch(type)     what the launcher (or StartActivity) does: creates the activity on the UI thread
//                                   and calls its OnCreate; a running activity marked NoHistory is finished.
//   ActivityThread.Activities       running activities, oldest first; ActivityThread.AppDirectory the folder with the
//                                   head's Resources/, Properties/AndroidManifest.xml (next to its assembly, named after it).
// Resources.OpenRawResource(id) maps the id through the head's Resource.Raw fields to Resources/raw/<name>.*;
// PackageManager.GetPackageInfo reads versionName/versionCode from the manifest.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutInt(string key, int value) => values[key] = value;
        public void PutString(string key, string value) => values[key] = value;
        public override string ToString() => "{" + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)) + "}";
    }

    public enum BuildVersionCodes { N = 24, OMr1 = 27 }

    public static class Build
    {
        /// <summary>
        /// Fixed here and without "generic", so MainActivity's EMULATOR check is always false. On
        /// Android this is the fingerprint of the device's build.
        /// </summary>
        public static string Fingerprint => "managerapp/host_phone/host:8.1.0/OPM1/1:user/release-keys";
        /// <summary>
        /// Always API 27 here, whatever the host. Android reports the device's own API level.
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.OMr1; }
    }

    /// <summary>The main looper: a thread running posted actions one after another.</summary>
    public sealed class Looper
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int running;
        long lastActive = DateTime.UtcNow.Ticks;

        public static Looper MainLooper { get; private set; }
        public event Action<Exception> Crashed;

        /// <summary>
        /// On Android this prepares the calling thread's looper and throws if called a second time.
        /// Here it starts a new background thread named main and replaces any earlier looper.
        /// </summary>
        public static Looper PrepareMainLooper() => MainLooper = new Looper();

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public Thread Thread => thread;
        public bool IsCurrentThread => Thread.CurrentThread == thread;

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                Interlocked.Exchange(ref running, 1);
                // An exception from a posted action goes to Crashed and the loop keeps running. On
                // Android an uncaught exception on the main thread ends the app's process.
                try { action(); }
                catch (Exception e) { Crashed?.Invoke(e); }
                finally { Interlocked.Exchange(ref lastActive, DateTime.UtcNow.Ticks); Interlocked.Exchange(ref running, 0); }
            }
        }

        public void Post(Action action)
        {
            Interlocked.Exchange(ref lastActive, DateTime.UtcNow.Ticks);
            try { queue.Add(action); } catch (InvalidOperationException) { } // quit: dropped
        }

        /// <summary>Runs f on the UI thread and waits for its result (at once when called on it).</summary>
        public T Run<T>(Func<T> f, TimeSpan timeout)
        {
            if (IsCurrentThread) return f();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                if (!done.Wait(timeout)) throw new TimeoutException("the UI thread is busy");
            }
            if (error != null) throw new TargetInvocationException(error.Message, error);
            return result;
        }

        /// <summary>Waits until nothing was queued or run for the quiet time; false when the cap passed first.</summary>
        public bool WaitIdle(TimeSpan quiet, TimeSpan cap)
        {
            var end = DateTime.UtcNow + cap;
            while (true)
            {
                bool idle = queue.Count == 0 && Volatile.Read(ref running) == 0
                    && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastActive) >= quiet.Ticks;
                if (idle) return true;
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
        }

        public void Quit() => queue.CompleteAdding();

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;
            public LooperSynchronizationContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => looper.Run(() => { d(state); return 0; }, Timeout.InfiniteTimeSpan);
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Content
{
    public abstract class Context
    {
        public virtual Resources Resources => Resources.App;
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => PackageManager.Manifest.Root?.Attribute("package")?.Value;
        public void StartActivity(Type type) => Android.App.ActivityThread.Launch(type);
    }

    public class ContextWrapper : Context { }
}

namespace Android.Content.PM
{
    public enum PackageInfoFlags { None = 0 }

    public class PackageInfo
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    public class PackageManager
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        internal XDocument Manifest
        {
            get
            {
                var path = Path.Combine(Android.App.ActivityThread.AppDirectory, "Properties", "AndroidManifest.xml");
                return File.Exists(path) ? XDocument.Load(path) : new XDocument();
            }
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var m = Manifest.Root;
            if (m == null || (string)m.Attribute("package") != packageName) throw new NameNotFoundException(packageName);
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = (string)m.Attribute(A + "versionName"),
                VersionCode = int.TryParse((string)m.Attribute(A + "versionCode"), out var code) ? code : 0,
            };
        }

        public class NameNotFoundException : Exception { public NameNotFoundException(string name) : base(name) { } }
    }
}

namespace Android.Content.Res
{
    public class LocaleList
    {
        readonly Java.Util.Locale[] locales;
        internal LocaleList(params Java.Util.Locale[] locales) { this.locales = locales; }
        public int Size() => locales.Length;
        public Java.Util.Locale Get(int index) => locales[index];
    }

    public class Configuration
    {
        public LocaleList Locales => new LocaleList(Java.Util.Locale.Default);
    }

    public class Resources
    {
        internal static readonly Resources App = new Resources();
        public static Resources System { get; } = new Resources();
        public Configuration Configuration { get; } = new Configuration();

        /// <summary>The file of a raw resource id (a constant of the app's Resource.Raw).</summary>
        public Stream OpenRawResource(int id)
        {
            var asm = Android.App.ActivityThread.AppAssembly;
            var name = asm?.GetTypes().Where(t => t.Name == "Raw" && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id)?.Name;
            var dir = Path.Combine(Android.App.ActivityThread.AppDirectory, "Resources", "raw");
            var file = name == null || !Directory.Exists(dir) ? null
                : Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
            if (file == null) throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            return File.OpenRead(file);
        }

        public class NotFoundException : Exception { public NotFoundException(string message) : base(message) { } }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
    }

    public class Activity : Android.Content.ContextWrapper
    {
        public bool IsFinishing { get; private set; }
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        /// <summary>
        /// Only sets the flag. Android would also take the activity through onPause, onStop and
        /// onDestroy and remove it.
        /// </summary>
        public void Finish() => IsFinishing = true;
        internal void PerformCreate(Bundle state) => OnCreate(state);
    }

    /// <summary>The app's process: its activities and where its package files are.</summary>
    public static class ActivityThread
    {
        static readonly List<Activity> activities = new List<Activity>();
        public static Assembly AppAssembly { get; private set; }
        public static string AppDirectory => AppAssembly == null ? "" : Path.Combine(Path.GetDirectoryName(AppAssembly.Location), AppAssembly.GetName().Name);
        public static IReadOnlyList<Activity> Activities { get { lock (activities) return activities.ToArray(); } }

        /// <summary>Starts an activity as an intent does: created and OnCreate on the UI thread, after what is queued.</summary>
        public static void Launch(Type type)
        {
            AppAssembly ??= type.Assembly;
            Looper.MainLooper.Post(() =>
            {
                var activity = (Activity)Activator.CreateInstance(type, true);
                Activity[] finished;
                lock (activities)
                {
                    finished = activities.Where(a => a.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true).ToArray();
                    activities.RemoveAll(finished.Contains);
                    activities.Add(activity);
                }
                Console.WriteLine("ActivityManager: START " + type.FullName);
                foreach (var a in finished) { a.Finish(); Console.WriteLine("ActivityManager: FINISH " + a.GetType().FullName + " (NoHistory)"); }
                // Only OnCreate is called. Android goes on to onStart and onResume after onCreate.
                activity.PerformCreate(null);
            });
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity { }
}

namespace Java.Util
{
    public class Locale
    {
        readonly string language, country;
        public Locale(string language, string country = "") { this.language = language; this.country = country ?? ""; }

        /// <summary>The device language: the current culture (en_US when it is the invariant one).</summary>
        public static Locale Default
        {
            get
            {
                var parts = CultureInfo.CurrentCulture.Name.Split('-');
                return parts[0] == "" ? new Locale("en", "US") : new Locale(parts[0], parts.Length > 1 ? parts[parts.Length - 1] : "");
            }
        }

        public override string ToString() => country == "" ? language : language + "_" + country;
    }
}

namespace Java.IO
{
    public class File
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public long Length() => System.IO.File.Exists(path) ? new FileInfo(path).Length : 0;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public class ColorFilter { }

    public static class PorterDuff
    {
        public enum Mode { SrcIn }
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
        public override string ToString() => $"{Mode} {Color}";
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }

    public class GradientDrawable : Drawable
    {
        public Color Color { get; private set; }
        public float CornerRadius { get; private set; }
        public void SetColor(Color color) => Color = color;
        public void SetCornerRadius(float radius) => CornerRadius = radius;
        public override string ToString() => $"rounded {CornerRadius:0.#} {Color}";
    }
}

namespace Android.Views
{
    public class View
    {
        public Android.Graphics.Drawables.Drawable Background { get; set; }
    }

    public class ViewGroup : View { }
}

namespace Android.Widget
{
    public class ImageView : Android.Views.View
    {
        public Android.Graphics.ColorFilter ColorFilter { get; private set; }
        public void SetColorFilter(Android.Graphics.ColorFilter filter) => ColorFilter = filter;
        public void ClearColorFilter() => ColorFilter = null;
    }
}
