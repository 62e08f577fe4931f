// Stand-in for Acr.UserDialogs: UserDialogs.Instance with the dialogs the project opens.
// Host hook (the platform shows and answers the dialogs):
//   UserDialogs.Open          snapshot of the open dialogs, oldest first (thread-safe);
//   PendingDialog             Kind ("alert", "confirm", "actionsheet", "date"), Title, Message, Options (button texts;
//                             for a date prompt OK and Cancel), Cancel (its cancel text, or null), MaximumDate;
//   dialog.Answer(text)       answers it as `choose TEXT` does: a button text; for a date prompt a date (yyyy-MM-dd or
//                             the current culture's form), its OK text (today) or its cancel text. Closes the dialog,
//                             then completes the awaited task or runs the action; returns false and leaves it open for
//                             text it does not take (e.g. a date after MaximumDate).
//   UserDialogs.TakeToasts()  drains the toasts shown since the last call.
// Everything runs on the caller's thread; no marshalling.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);
        IDisposable ActionSheet(ActionSheetConfig config);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);
        Task AlertAsync(AlertConfig config);
        IDisposable DatePrompt(DatePromptConfig config);
        IDisposable Toast(string title, TimeSpan? dismissTimer = null);
        IDisposable Toast(ToastConfig config);
    }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
    }

    public class ToastConfig
    {
        public ToastConfig(string message) { Message = message; }
        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
        public ToastConfig SetDuration(int millis) { Duration = TimeSpan.FromMilliseconds(millis); return this; }
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action) { Text = text; Action = action; }
        public string Text { get; }
        public Action Action { get; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        /// <summary>
        /// The stub only stores this setting, so ActionSheet opens the same actionsheet dialog
        /// whether it is set or not. On Android the library shows a bottom sheet when it is set.
        /// </summary>
        public bool UseBottomSheet { get; set; }
        public ActionSheetOption Cancel { get; set; }
        public IList<ActionSheetOption> Options { get; } = new List<ActionSheetOption>();
        public ActionSheetConfig SetTitle(string title) { Title = title; return this; }
        public ActionSheetConfig SetUseBottomSheet(bool use) { UseBottomSheet = use; return this; }
        public ActionSheetConfig SetCancel(string text = null, Action action = null) { Cancel = new ActionSheetOption(text ?? "Cancel", action); return this; }
        public ActionSheetConfig Add(string text, Action action = null) { Options.Add(new ActionSheetOption(text, action)); return this; }
    }

    public class DatePromptConfig
    {
        public DateTime? MaximumDate { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public bool IsCancellable { get; set; } = true;
        public Action<DatePromptResult> OnAction { get; set; }
    }

    public class DatePromptResult
    {
        public DatePromptResult(bool ok, DateTime selectedDate) { Ok = ok; SelectedDate = selectedDate; }
        public bool Ok { get; }
        public DateTime SelectedDate { get; }
    }

    /// <summary>An open dialog, waiting for the platform's Answer.</summary>
    public class PendingDialog : IDisposable
    {
        internal Func<string, Action> Accept; // what answering with this text does, or null if the text is not taken
        public string Kind { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public IReadOnlyList<string> Options { get; internal set; }
        public string Cancel { get; internal set; }
        public DateTime? MaximumDate { get; internal set; }

        public bool Answer(string text)
        {
            var then = Accept?.Invoke(text);
            if (then == null || !UserDialogs.Close(this)) return false;
            then();
            return true;
        }

        /// <summary>Closes the dialog unanswered.</summary>
        public void Dispose() => UserDialogs.Close(this);
    }

    public class UserDialogs : IUserDialogs
    {
        static readonly List<PendingDialog> open = new List<PendingDialog>();
        static readonly List<string> toasts = new List<string>();

        /// <summary>
        /// Instance starts as a working stub, so calls succeed without any Init. The Android
        /// library's Instance throws until UserDialogs.Init is called with an activity.
        /// </summary>
        public static IUserDialogs Instance { get; set; } = new UserDialogs();

        public static IReadOnlyList<PendingDialog> Open { get { lock (open) return open.ToList(); } }

        public static List<string> TakeToasts()
        {
            lock (toasts) { var all = toasts.ToList(); toasts.Clear(); return all; }
        }

        internal static bool Close(PendingDialog d) { lock (open) return open.Remove(d); }

        static PendingDialog Show(PendingDialog d)
        {
            lock (open) open.Add(d);
            return d;
        }

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var done = new TaskCompletionSource<string>();
            var texts = buttons.Concat(new[] { destructive, cancel }).Where(t => t != null).ToList();
            var d = Show(new PendingDialog
            {
                Kind = "actionsheet", Title = title, Options = texts, Cancel = cancel,
                Accept = t => texts.Contains(t) ? () => done.TrySetResult(t) : null,
            });
            cancelToken?.Register(() => { if (Close(d)) done.TrySetCanceled(); });
            return done.Task;
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            var all = config.Options.Concat(config.Cancel == null ? new ActionSheetOption[0] : new[] { config.Cancel }).ToList();
            return Show(new PendingDialog
            {
                Kind = "actionsheet", Title = config.Title, Options = all.Select(o => o.Text).ToList(), Cancel = config.Cancel?.Text,
                Accept = t => all.FirstOrDefault(o => o.Text == t) is ActionSheetOption o ? () => o.Action?.Invoke() : null,
            });
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            var done = new TaskCompletionSource<bool>();
            okText ??= "Ok"; cancelText ??= "Cancel";
            Show(new PendingDialog
            {
                Kind = "confirm", Title = title, Message = message, Options = new[] { okText, cancelText }, Cancel = cancelText,
                Accept = t => t == okText || t == cancelText ? () => done.TrySetResult(t == okText) : null,
            });
            return done.Task;
        }

        public Task AlertAsync(AlertConfig config)
        {
            var done = new TaskCompletionSource<bool>();
            Show(new PendingDialog
            {
                Kind = "alert", Title = config.Title, Message = config.Message, Options = new[] { config.OkText },
                Accept = t => t == config.OkText ? () => done.TrySetResult(true) : null,
            });
            return done.Task;
        }

        public IDisposable DatePrompt(DatePromptConfig config)
        {
            var cancel = config.IsCancellable ? config.CancelText : null;
            return Show(new PendingDialog
            {
                Kind = "date", MaximumDate = config.MaximumDate, Cancel = cancel,
                Options = new[] { config.OkText, cancel }.Where(t => t != null).ToList(),
                Accept = t =>
                {
                    var date = DateTime.Today;
                    if (t == cancel) return () => config.OnAction?.Invoke(new DatePromptResult(false, date));
                    if (t != config.OkText && !DateTime.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                        && !DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)) return null;
                    date = date.Date;
                    if (date > config.MaximumDate?.Date) return null;
                    return () => config.OnAction?.Invoke(new DatePromptResult(true, date));
                },
            });
        }

        public IDisposable Toast(string title, TimeSpan? dismissTimer = null) =>
            Toast(new ToastConfig(title) { Duration = dismissTimer ?? TimeSpan.FromSeconds(2.5) });

        public IDisposable Toast(ToastConfig config)
        {
            // The stub keeps only the message, ignores Duration, and holds the toast in the list
            // until TakeToasts. The library shows the toast on screen for Duration.
            lock (toasts) toasts.Add(config.Message);
            return new PendingDialog(); // a toast leaves by itself: disposing it closes nothing
        }
    }
}
