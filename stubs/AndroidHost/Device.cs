// The device inside a phone (stubs/AndroidHost): loaded into the phone's own AssemblyLoadContext (Phone.cs), it starts
// the head's launcher activity on the main looper, prints the visible page as text and takes the commands below.
// Its public surface is strings only, but for Start's flag (beta: the head as its beta build): Start(beta), Execute(command),
// Screen, Stop().
//
// Screen: the visible page (top of the modal stack, else MainPage; of a carousel its current page) laid out at 360x640,
// one indented line per element that shows something (invisible or transparent elements, elements laid out with no width
// or no height, and their subtrees left out;
// containers of the app's own types name their part; a half-transparent BoxView, a mask dimming what lies under it,
// shows "(dimmed)" and only it and what lies above it take taps), then open dialogs, alerts, toasts and opened addresses.
// Commands: tap TEXT (or an x:Name; not under an overlay: a later child covering a whole AbsoluteLayout) |
//           type FIELD TEXT | toggle FIELD | choose TEXT | swipe left|right | back | sleep | resume |
//           network off|on | wait SECONDS | show   (quit is the program's)
// tap, type, toggle and choose wait up to 5 s for what they touch to show, as a user waits for it. While a dialog is open
// it covers the page: tap, type, toggle and swipe reach nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Acr.UserDialogs;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Plugin.Connectivity;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Uniforms.Misc;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public sealed class Device
    {
        const double Width = 360, Height = 640;
        static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(300), Cap = TimeSpan.FromSeconds(5), UiTimeout = TimeSpan.FromSeconds(60);
        static readonly StringComparison Ic = StringComparison.OrdinalIgnoreCase;
        readonly List<AlertArguments> alerts = new List<AlertArguments>();
        readonly List<string> crashes = new List<string>();
        readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        Looper looper;
        bool background;

        public string Screen { get; private set; } = "";

        // ---------------- start and stop ----------------

        public string Start(bool beta)
        {
            if (beta) ManagerAPP.Droid.MainActivity.IsBetaVersion = true;
            ScreenUtils.ScreenSize = Forms.ScreenSize = new Size(Width, Height);
            looper = Looper.PrepareMainLooper();
            looper.Crashed += e => { lock (crashes) crashes.Add(e.GetType().Name + ": " + e.Message); Console.WriteLine("CRASH " + e); };
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) => { lock (alerts) alerts.Add(a); });

            var launcher = typeof(ManagerAPP.Droid.MainActivity).Assembly.GetTypes()
                .FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("no activity is marked MainLauncher = true");
            ActivityThread.Launch(launcher);
            var end = DateTime.UtcNow.AddSeconds(60);
            while (!(ActivityThread.Activities.LastOrDefault() is FormsAppCompatActivity) || Application.Current?.MainPage == null)
            {
                lock (crashes) if (crashes.Count > 0) throw new InvalidOperationException("the app crashed at start: " + crashes[0]);
                if (DateTime.UtcNow > end) throw new TimeoutException("the app did not load");
                looper.WaitIdle(Quiet, Cap);
            }
            Ui(() => { var app = Application.Current; app.MainPage.SendAppearing(); app.SendStart(); return 0; });
            return Show();
        }

        public string Stop()
        {
            if (looper == null) return "";
            try { if (!background) Ui(() => { Application.Current?.SendSleep(); return 0; }); }
            catch (Exception e) { Console.WriteLine("stop: " + e.Message); }
            CrossConnectivity.SetConnected(false); // the app's loop takes its long pause
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            looper.WaitIdle(Quiet, Cap);
            looper.Quit();
            return "";
        }

        T Ui<T>(Func<T> f) => looper.Run(f, UiTimeout);

        // ---------------- commands ----------------

        public string Execute(string command)
        {
            command = command.Trim();
            int sp = command.IndexOf(' ');
            var verb = (sp < 0 ? command : command.Substring(0, sp)).ToLowerInvariant();
            var arg = sp < 0 ? "" : command.Substring(sp + 1).Trim();
            string error;
            try
            {
                if (background && verb != "resume" && verb != "show" && verb != "wait" && verb != "network" && verb != "")
                    error = "the app is in the background: resume first";
                else if ((verb == "tap" || verb == "type" || verb == "toggle" || verb == "swipe") && DialogOpen())
                    error = "a dialog is open and covers the page: choose an answer, or back";
                else
                    error = verb switch
                    {
                        "" or "show" => null,
                        "tap" => Patiently(() => Ui(() => Tap(arg))),
                        "type" => Patiently(() => Ui(() => Type(arg))),
                        "toggle" => Patiently(() => Ui(() => Toggle(arg))),
                        "choose" => Patiently(() => Choose(arg)),
                        "swipe" => Ui(() => Swipe(arg)),
                        "back" => Ui(Back),
                        "sleep" => Ui(() => { background = true; Application.Current.SendSleep(); return (string)null; }),
                        "resume" => Ui(() => { if (!background) return "the app is not in the background"; background = false; Application.Current.SendResume(); return null; }),
                        "network" => Network(arg),
                        "wait" => Wait(arg),
                        _ => "unknown command: " + verb + " (tap, type, toggle, choose, swipe, back, sleep, resume, network, wait, show, quit)",
                    };
            }
            catch (Exception e) { error = (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
            var screen = Show();
            return error == null ? screen : "! " + error + "\n" + screen;
        }

        /// <summary>A touch on what is not there yet is tried again for a few seconds, as a user waits for it to show.</summary>
        string Patiently(Func<string> touch)
        {
            var error = touch();
            for (var until = DateTime.Now.AddSeconds(5); error != null && DateTime.Now < until
                && (error.StartsWith("nothing on the screen") || error.StartsWith("no ")); error = touch())
            {
                Thread.Sleep(250);
                looper.WaitIdle(Quiet, Cap);
                Ui(() => { TopPage().Layout(new Rectangle(0, 0, Width, Height)); return 0; });
            }
            return error;
        }

        bool DialogOpen()
        {
            lock (alerts) return alerts.Count > 0 || UserDialogs.Open.Count > 0;
        }

        static string Wait(string arg)
        {
            if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s < 0) return "wait SECONDS";
            Thread.Sleep(TimeSpan.FromSeconds(s));
            return null;
        }

        static string Network(string arg)
        {
            if (arg != "on" && arg != "off") return "network on|off";
            CrossConnectivity.SetConnected(arg == "on");
            return null;
        }

        string Tap(string text)
        {
            if (text == "") return "tap TEXT";
            var page = VisiblePage(out _);
            var all = Targets(page).ToList();
            Target Pick(Func<string, bool> match) => all.Where(t => match(t.Text)).OrderBy(t => t.Act == null ? 1 : 0).FirstOrDefault();
            var hit = Pick(s => string.Equals(s, text, Ic)) ?? Pick(s => s.Contains(text, Ic))
                ?? Visible(page).Where(e => !Covered(e) && string.Equals(FieldName(e), text, Ic)).Select(e => new Target { Text = text, Act = TapAction(e) }).FirstOrDefault();
            if (hit == null) return "nothing on the screen shows \"" + text + "\"";
            if (hit.Act == null) return "\"" + hit.Text + "\" cannot be tapped";
            hit.Act();
            return null;
        }

        string Type(string arg)
        {
            var inputs = Visible(VisiblePage(out _)).Where(e => e is Entry || e is SearchBar).ToList();
            foreach (var (field, text) in FieldSplits(arg))
            {
                var input = inputs.FirstOrDefault(e => Names(e).Any(n => string.Equals(n, field, Ic)));
                if (input is Entry entry) { entry.Text = text; return null; }
                if (input is SearchBar bar) { bar.Text = text; return null; }
            }
            return "no field \"" + arg + "\" (type FIELD TEXT; FIELD as \"...\" when it has spaces)";
        }

        string Toggle(string field)
        {
            var sw = Visible(VisiblePage(out _)).OfType<Switch>().FirstOrDefault(e => Names(e).Any(n => string.Equals(n, field, Ic)))
                ?? Visible(VisiblePage(out _)).OfType<Switch>().FirstOrDefault(e => Names(e).Any(n => n.Contains(field, Ic)));
            if (sw == null) return "no switch \"" + field + "\"";
            if (!sw.IsEnabled) return "the switch \"" + field + "\" is disabled";
            sw.IsToggled = !sw.IsToggled;
            return null;
        }

        /// <summary>Answers the newest open dialog that takes the text (a button text; a date for a date prompt).</summary>
        string Choose(string text)
        {
            foreach (var d in UserDialogs.Open.Reverse())
            {
                var option = d.Options.FirstOrDefault(o => string.Equals(o, text, Ic)) ?? d.Options.FirstOrDefault(o => o.Contains(text, Ic));
                if (option == null && d.Kind != "date") continue;
                return Ui(() => d.Answer(option ?? text)) ? null : "the dialog does not take \"" + text + "\"";
            }
            AlertArguments[] open;
            lock (alerts) open = alerts.ToArray();
            foreach (var a in open.Reverse())
            {
                bool? result = string.Equals(a.Accept, text, Ic) ? true : string.Equals(a.Cancel, text, Ic) ? false : (bool?)null;
                if (result == null) continue;
                lock (alerts) alerts.Remove(a);
                a.SetResult(result.Value);
                return null;
            }
            return open.Length == 0 && UserDialogs.Open.Count == 0 ? "no dialog is open" : "no open dialog offers \"" + text + "\"";
        }

        string Swipe(string direction)
        {
            if (direction != "left" && direction != "right") return "swipe left|right";
            if (!(TopPage() is CarouselPage carousel)) return "the page cannot be swiped";
            if (carousel.GetType().GetProperty("IsSwipeEnabled")?.GetValue(carousel) is false) return "swiping is off on this page";
            int i = carousel.Children.IndexOf(carousel.CurrentPage) + (direction == "left" ? 1 : -1);
            if (i < 0 || i >= carousel.Children.Count) return "no page further " + (direction == "left" ? "right" : "left");
            carousel.CurrentPage = carousel.Children[i];
            return null;
        }

        /// <summary>The Android back key: closes a dialog, else the page may handle it, else the top modal page is popped;
        /// at the root the app goes to the background.</summary>
        string Back()
        {
            var dialog = UserDialogs.Open.LastOrDefault(d => d.Cancel != null);
            if (dialog != null) { dialog.Answer(dialog.Cancel); return null; }
            AlertArguments alert;
            lock (alerts) { alert = alerts.LastOrDefault(); if (alert != null) alerts.Remove(alert); }
            if (alert != null) { alert.SetResult(false); return null; }
            var app = Application.Current;
            if (TopPage().SendBackButtonPressed()) return null;
            if (app.MainPage.Navigation.ModalStack.Count > 0) { app.MainPage.Navigation.PopModalAsync(); return null; }
            background = true;
            app.SendSleep();
            return null;
        }

        /// <summary>"FIELD TEXT" split every way: a quoted field first, else the longest field name first.</summary>
        static IEnumerable<(string, string)> FieldSplits(string arg)
        {
            if (arg.StartsWith("\"") && arg.IndexOf('"', 1) is int q && q > 0)
            {
                yield return (arg.Substring(1, q - 1), arg.Substring(q + 1).Trim());
                yield break;
            }
            var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int k = words.Length; k >= 1; k--)
                yield return (string.Join(" ", words.Take(k)), string.Join(" ", words.Skip(k)));
        }

        // ---------------- the visible page and its elements ----------------

        Page TopPage()
        {
            var app = Application.Current;
            return app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
        }

        Page VisiblePage(out string title)
        {
            var top = TopPage();
            var modal = Application.Current.MainPage.Navigation.ModalStack.Count > 0 ? " (modal)" : "";
            title = top.GetType().Name + modal;
            if (top is CarouselPage c && c.CurrentPage != null)
            {
                title += " > " + c.CurrentPage.GetType().Name + $" (page {c.Children.IndexOf(c.CurrentPage) + 1} of {c.Children.Count})";
                return c.CurrentPage;
            }
            return top;
        }

        static bool Shown(Element e) => !(e is VisualElement v) || v.IsVisible && v.Opacity > 0 && v.Width != 0 && v.Height != 0;

        /// <summary>The elements shown, in order (cells included), skipping hidden subtrees.</summary>
        static IEnumerable<Element> Visible(Element root)
        {
            if (!Shown(root)) yield break;
            yield return root;
            foreach (var c in root.LogicalChildren)
                foreach (var e in Visible(c)) yield return e;
        }

        /// <summary>The names a field goes by: its field name in a view or page that holds it (x:Name or code),
        /// its placeholder, and the label beside it (in its cell, else in its parent).</summary>
        IEnumerable<string> Names(Element e)
        {
            var name = FieldName(e);
            if (name != null) { yield return name; yield return name.TrimStart('_'); }
            if (e is Entry en && en.Placeholder != null) yield return en.Placeholder;
            if (e is SearchBar sb && sb.Placeholder != null) yield return sb.Placeholder;
            Element box = e.Parent;
            for (var a = e.Parent; a != null && !(a is Page); a = a.Parent) if (a is Cell) { box = a; break; }
            if (box != null)
                foreach (var l in Visible(box).OfType<Label>().Where(l => !string.IsNullOrWhiteSpace(l.Text))) yield return l.Text.Trim();
        }

        string FieldName(Element e)
        {
            for (var owner = e.Parent; owner != null; owner = owner.Parent)
                foreach (var f in Fields(owner.GetType()))
                    if (ReferenceEquals(f.GetValue(owner), e)) return f.Name;
            return null;
        }

        FieldInfo[] Fields(System.Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(Element).IsAssignableFrom(f.FieldType)));
                return fieldCache[type] = list.ToArray();
            }
        }

        sealed class Target { public string Text; public Action Act; }

        /// <summary>What can be tapped by its text: texts and image names of the shown elements (acting on the nearest
        /// tappable element), list and table rows, grid headers and grid rows, charts by the line they print ("SfChart").</summary>
        IEnumerable<Target> Targets(Element root)
        {
            foreach (var e in Visible(root).Where(e => !Covered(e)))
            {
                if (e is Cell cell) { yield return new Target { Text = Flat(cell), Act = TapAction(cell) }; continue; }
                if (e is SfDataGrid grid)
                {
                    foreach (var c in grid.Columns) yield return new Target { Text = c.HeaderText ?? c.MappingName, Act = () => grid.TapHeader(c.MappingName) };
                    foreach (var row in grid.GetRows()) yield return new Target { Text = string.Join(" | ", grid.Columns.Select(c => grid.GetCellText(row, c))), Act = () => grid.TapRow(row) };
                    continue;
                }
                if (e is SfChart) yield return new Target { Text = "SfChart", Act = TapAction(e) };
                foreach (var text in Texts(e))
                {
                    yield return new Target { Text = text, Act = TapAction(e) };
                    if (text.EndsWith(".png")) yield return new Target { Text = text.Substring(0, text.Length - 4), Act = TapAction(e) };
                }
            }
        }

        /// <summary>Whether e lies under an overlay: a later shown child of an AbsoluteLayout that covers the whole layout
        /// (a gesture layer, MR.Gestures.ContentView, lets taps through to what it covers).</summary>
        static bool Covered(Element e)
        {
            for (var c = e; c.Parent != null; c = c.Parent)
                if (c.Parent is AbsoluteLayout a && c is View v && a.Children.IndexOf(v) is int i && i >= 0
                    && a.Children.Skip(i + 1).Any(s => Shown(s) && !(s is MR.Gestures.ContentView) && s.X <= 0 && s.Y <= 0 && s.X + s.Width >= a.Width && s.Y + s.Height >= a.Height))
                    return true;
            return false;
        }

        /// <summary>The nearest tappable element from e up: a button, a tap gesture, an MR.Gestures view, a cell.</summary>
        static Action TapAction(Element e)
        {
            for (var x = e; x != null && !(x is Page); x = x.Parent)
            {
                if (x is Button b) return b.SendClicked;
                if (x is MR.Gestures.ContentView m) return m.Tap;
                if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is var taps && taps.Count > 0)
                    return () => taps.ForEach(t => t.SendTapped(v));
                if (x is Cell c)
                {
                    if (!(c.Parent is ListView list)) return c.SendTapped;
                    int i = list.Cells.ToList().IndexOf(c);
                    return () => list.NotifyRowTapped(i);
                }
            }
            return null;
        }

        /// <summary>What an element shows as text: label and button texts, image file names, inputs, switch states.</summary>
        static IEnumerable<string> Texts(Element e)
        {
            switch (e)
            {
                case Label l when !string.IsNullOrWhiteSpace(l.Text): yield return OneLine(l.Text); break;
                case Button b:
                    if (!string.IsNullOrWhiteSpace(b.Text)) yield return OneLine(b.Text);
                    if (b.Image?.File != null) yield return b.Image.File;
                    break;
                case Image i when ImageName(i.Source) != null: yield return ImageName(i.Source); break;
                case Entry en: yield return en.IsPassword && !string.IsNullOrEmpty(en.Text) ? new string('*', en.Text.Length) : !string.IsNullOrEmpty(en.Text) ? en.Text : "(" + en.Placeholder + ")"; break;
                case SearchBar s: yield return !string.IsNullOrEmpty(s.Text) ? s.Text : "(" + s.Placeholder + ")"; break;
                case Switch sw: yield return sw.IsToggled ? "on" : "off"; break;
                case Picker p: yield return p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : "(none)"; break;
                case SfBusyIndicator bi when bi.IsBusy: yield return "busy"; break;
                case BoxView bx when bx.Opacity < 1 && bx.Color.A > 0: yield return "(dimmed)"; break;
                case TextCell tc when !string.IsNullOrWhiteSpace(tc.Text): yield return OneLine(tc.Text); break;
            }
        }

        static string ImageName(ImageSource s) => s is FileImageSource f ? f.File : (s as StreamImageSource)?.Name;
        static string OneLine(string s) => s.Replace("\u00AD", "").Trim().Replace("\r", "").Replace("\n", " / ");
        static string Flat(Element e) => string.Join(" | ", Visible(e).SelectMany(Texts));

        // ---------------- printing ----------------

        /// <summary>Waits for the UI loop to be idle, then prints the screen (again when the app changed a list while it
        /// was read).</summary>
        string Show()
        {
            looper.WaitIdle(Quiet, Cap);
            for (int i = 0; ; i++)
                try { return Screen = Ui(Print); }
                catch (Exception e) when (i < 3 && !(e is TimeoutException)) { Thread.Sleep(100); }
                catch (Exception e) { return "! the screen could not be read: " + (e.InnerException ?? e).Message; }
        }

        string Print()
        {
            var page = VisiblePage(out var title);
            var top = TopPage();
            top.Layout(new Rectangle(0, 0, Width, Height));
            Platform.Render(top);
            var o = new List<string>();
            if (background) o.Add("(the app is in the background: resume brings it back)");
            else
            {
                o.Add("== " + title + " ==");
                foreach (var c in page.LogicalChildren) Emit(c, 0, o);
            }
            foreach (var d in UserDialogs.Open)
            {
                o.Add($"[{d.Kind}]" + (string.IsNullOrEmpty(d.Title) ? "" : " " + d.Title) + (d.MaximumDate != null ? " (up to " + d.MaximumDate.Value.ToString("yyyy-MM-dd") + ")" : ""));
                if (!string.IsNullOrEmpty(d.Message)) o.Add("  " + OneLine(d.Message));
                o.Add("  > " + string.Join(" | ", d.Options));
            }
            lock (alerts)
                foreach (var a in alerts)
                {
                    o.Add("[alert]" + (string.IsNullOrEmpty(a.Title) ? "" : " " + a.Title));
                    if (!string.IsNullOrEmpty(a.Message)) o.Add("  " + OneLine(a.Message));
                    o.Add("  > " + string.Join(" | ", new[] { a.Accept, a.Cancel }.Where(t => t != null)));
                }
            o.AddRange(UserDialogs.TakeToasts().Select(t => "toast: " + OneLine(t)));
            o.AddRange(Forms.TakeOpenedUris().Select(u => "open uri: " + u));
            lock (crashes) { o.AddRange(crashes.Select(c => "! app error: " + c)); crashes.Clear(); }
            return string.Join("\n", o);
        }

        /// <summary>One line per element that shows something; the app's own views that show something name their part.</summary>
        void Emit(Element e, int depth, List<string> o)
        {
            if (!Shown(e)) return;
            var pad = new string(' ', 2 * depth);
            switch (e)
            {
                case ListView list:
                    o.Add(pad + e.GetType().Name);
                    o.AddRange(list.Cells.Select(Flat).Where(t => t != "").Select(t => pad + "  - " + t));
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                    {
                        var rows = section.Select(Flat).Where(t => t != "").ToList();
                        if (rows.Count == 0) continue;
                        o.Add(pad + "Section" + (string.IsNullOrEmpty(section.Title) ? "" : " \"" + section.Title + "\""));
                        o.AddRange(rows.Select(t => pad + "  - " + t));
                    }
                    return;
                case SfDataGrid grid:
                    o.Add(pad + e.GetType().Name + ": " + string.Join(" | ", grid.Columns.Select(c => c.HeaderText ?? c.MappingName)));
                    o.AddRange(grid.GetRows().Select(r => pad + "  - " + string.Join(" | ", grid.Columns.Select(c => grid.GetCellText(r, c)))));
                    return;
                case SfChart chart:
                    o.Add(pad + e.GetType().Name);
                    foreach (var s in chart.Series.Where(s => s.IsVisible))
                        o.Add(pad + "  " + s.GetType().Name + ": " + string.Join(", ", s.GetPoints().Select(p => p.X + "=" + p.Y.ToString("0.##", CultureInfo.InvariantCulture))));
                    return;
            }
            var texts = Texts(e).ToList();
            if (texts.Count == 0 && Platform.GetNativeView(e)?.Background is GradientDrawable bg)
            {
                o.Add(pad + e.GetType().Name + " (" + bg + ")");
                depth++;
            }
            else if (texts.Count > 0)
            {
                var line = pad + e.GetType().Name + " " + string.Join(" ", texts.Select(t => e is Image || t.EndsWith(".png") || t == "on" || t == "off" || t == "busy" || t.StartsWith("(") ? t : "\"" + t + "\""));
                var name = e is InputView || e is Switch ? FieldName(e) : null;
                if (name != null) line += " [" + name + "]";
                if (e is VisualElement v && !v.IsEnabled) line += " (disabled)";
                if (Platform.GetRenderer(e as VisualElement)?.View is ImageRenderer r && r.Control?.ColorFilter is PorterDuffColorFilter f) line += " tint " + f.Color;
                if (Platform.GetNativeView(e)?.Background is GradientDrawable g) line += " (" + g + ")";
                o.Add(line);
                depth++;
            }
            var children = new List<string>();
            bool part = texts.Count == 0 && e.GetType().Assembly == typeof(ManagerAPP.App).Assembly;
            foreach (var c in e.LogicalChildren) Emit(c, part ? depth + 1 : depth, children);
            if (part && children.Count > 0) o.Add(pad + e.GetType().Name);
            o.AddRange(children);
        }
    }
}
