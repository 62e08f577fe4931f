// The device host's facade (stubs/AndroidHost): one phone with the app installed, for Program and for tests.
//
//   using var phone = new Phone(dataDir);   // dataDir: the app's personal folder (HOME=dataDir, files in dataDir/Documents)
//                                           // new Phone(dataDir, beta: true): the head's beta build (MainActivity.IsBetaVersion)
//   phone.Start();                          // SplashActivity -> MainActivity -> App; returns the screen
//   phone.Execute("tap Settings");          // one command (see Device.cs); returns the screen after it
//   phone.WaitFor("Update", timeout);       // repeats `show` until the screen contains the text
//
// Each phone loads the app stack (host, head, ManagerAPP, the stand-ins, sqlite-net, Newtonsoft.Json) from this
// program's folder into its own collectible AssemblyLoadContext, so the app's statics (Application.Current,
// MessagingCenter, DependencyService, ...) are its own; the phone talks to the device inside through strings only.
// Process-wide state is set while a phone lives and restored by Dispose: the environment (the head's Environment.txt,
// each variable unless the process already has it; HOME and XDG_DOCUMENTS_DIR), Console.Out (the app's log goes to
// dataDir/log.txt) and the default cultures. So phones run one after another, not side by side.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;

namespace AndroidHost
{
    public sealed class Phone : IDisposable
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(Phone).Assembly.Location);
        readonly Dictionary<string, string> savedEnv = new Dictionary<string, string>();
        readonly TextWriter savedOut = Console.Out;
        readonly CultureInfo savedCulture = CultureInfo.DefaultThreadCurrentCulture, savedUICulture = CultureInfo.DefaultThreadCurrentUICulture;
        readonly CultureInfo callerCulture = CultureInfo.CurrentCulture, callerUICulture = CultureInfo.CurrentUICulture;
        readonly StreamWriter log;
        PhoneLoadContext context;
        object device;
        bool started, disposed;
        readonly bool beta;

        public string DataDir { get; }
        public string LogFile => Path.Combine(DataDir, "log.txt");

        public Phone(string dataDir, bool beta = false)
        {
            this.beta = beta;
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
            log = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            try { Install(); }
            catch { Restore(); throw; }
        }

        void Install()
        {
            var envFile = Path.Combine(Dir, "ManagerAPP.Droid", "Environment.txt");
            foreach (var line in File.Exists(envFile) ? File.ReadAllLines(envFile) : new string[0])
            {
                int eq = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || eq <= 0) continue;
                var name = line.Substring(0, eq).Trim();
                if (Environment.GetEnvironmentVariable(name) == null) SetEnv(name, line.Substring(eq + 1).Trim());
            }
            SetEnv("HOME", DataDir);
            SetEnv("XDG_DOCUMENTS_DIR", Path.Combine(DataDir, "Documents"));
            Console.SetOut(TextWriter.Synchronized(log));

            context = new PhoneLoadContext(Dir);
            var inner = context.LoadFromAssemblyPath(typeof(Phone).Assembly.Location);
            device = Activator.CreateInstance(inner.GetType("AndroidHost.Device"));
        }

        void SetEnv(string name, string value)
        {
            if (!savedEnv.ContainsKey(name)) savedEnv[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        string Call(string method, params object[] args)
        {
            if (disposed) throw new ObjectDisposedException(nameof(Phone));
            try { return (string)device.GetType().GetMethod(method).Invoke(device, args); }
            catch (TargetInvocationException e) { throw new InvalidOperationException(e.InnerException.Message, e.InnerException); }
        }

        /// <summary>Starts the app as the launcher does; returns the first screen.</summary>
        public string Start()
        {
            if (started) throw new InvalidOperationException("already started");
            started = true;
            return Call("Start", beta);
        }

        /// <summary>Runs one command line; returns the screen after it (an error line first when it failed).</summary>
        public string Execute(string command) => Call("Execute", command);

        /// <summary>The screen printed last.</summary>
        public string Screen => Call("get_Screen");

        /// <summary>Repeats `show` until the screen contains text (true) or the timeout passed (false).</summary>
        public bool WaitFor(string text, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                if (Execute("show").Contains(text)) return true;
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(250);
            }
        }

        /// <summary>Sends the app to sleep, stops the UI thread, restores the process state and unloads the phone's
        /// assemblies (they go once nothing of the app runs any more: the app's background loop may hold them a while).</summary>
        public void Dispose()
        {
            if (disposed) return;
            try { if (started) Call("Stop"); }
            finally { disposed = true; Restore(); }
        }

        void Restore()
        {
            device = null;
            foreach (var e in savedEnv) Environment.SetEnvironmentVariable(e.Key, e.Value);
            Console.SetOut(savedOut);
            log.Dispose();
            CultureInfo.DefaultThreadCurrentCulture = savedCulture;
            CultureInfo.DefaultThreadCurrentUICulture = savedUICulture;
            CultureInfo.CurrentCulture = callerCulture;
            CultureInfo.CurrentUICulture = callerUICulture;
            context?.Unload();
            context = null;
        }

        /// <summary>Loads every assembly found in the program's folder itself (the framework comes from the default
        /// context), and native libraries from runtimes/RID/native (sqlite's e_sqlite3).</summary>
        sealed class PhoneLoadContext : AssemblyLoadContext
        {
            readonly string dir;
            public PhoneLoadContext(string dir) : base("phone", isCollectible: true) { this.dir = dir; }

            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }

            protected override IntPtr LoadUnmanagedDll(string name)
            {
                var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
                var files = new[] { name, "lib" + name + ".so", "lib" + name + ".dylib", name + ".dll" };
                var path = new[] { RuntimeInformation.RuntimeIdentifier, os + "-" + arch }.Distinct()
                    .SelectMany(rid => files.Select(f => Path.Combine(dir, "runtimes", rid, "native", f)))
                    .Concat(files.Select(f => Path.Combine(dir, f))).FirstOrDefault(File.Exists);
                return path == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
            }
        }
    }
}
