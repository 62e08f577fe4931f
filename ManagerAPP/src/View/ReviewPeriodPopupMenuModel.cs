/*
 * A popup menu model that lets the user pick a review period (day, week, month or year) as the
 * current one, the previous one, or a chosen date. Each command passes a period string, which
 * ConvertPeriod maps to ReviewPeriod. The chosen date and period then reach SaveSelectedPeriod,
 * which hides the overlay and stores the range through AppSettings.SetSelectedDateRange. The week
 * and month pickers are separate views that receive this instance. Closed is raised through
 * HideOverlay and then cleared.
 */
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class ReviewPeriodPopupMenuModel : ViewModelBase
    {
        App app = Application.Current as App;

        public DateTime selectedMonth { get; set; }

        public event EventHandler Closed;

        public bool IsCanceled { get; private set; }

        public Command BackgroundTappedCmd
        {
            get
            {
                // Each getter builds a new Command. A background tap hides the overlay with
                // animation, marks the menu as canceled and raises Closed.
                return new Command(async () => await HideOverlay(true, true, true));
            }
        }

        public Command CurrentPeriodCmd
        {
            get
            {
                return new Command<string>(SetCurrentPeriod);
            }
        }

        public Command PreviousPeriodCmd
        {
            get
            {
                return new Command<string>(SetPreviousPeriod);
            }
        }

        public Command SelectablePeriodCmd
        {
            get
            {
                return new Command<string>(SetSelectablePeriod);
            }
        }

        public async Task HideOverlay(bool fire = true, bool canceled = false, bool anim = false)
        {
            // IsCanceled is set before the await, so Closed handlers read the value for this
            // close.
            IsCanceled = canceled;
            await ((App)Application.Current).TopPage.HideOverlay(anim);
            if (fire)
            {
                Closed?.Invoke(this, EventArgs.Empty);
                // Clearing the event means each subscriber is notified at most once. Later calls
                // with fire set raise nothing until handlers are added again.
                Closed = null;
            }
        }

        private void SetCurrentPeriod(string period)
        {
            ReviewPeriod type = ConvertPeriod(period);
            var date = app.AppSettings.GastroToday;
            SaveSelectedPeriod(date, type);
        }

        private void SetPreviousPeriod(string period)
        {
            ReviewPeriod type = ConvertPeriod(period);
            // The date starts on the day before GastroToday. If GastroToday is the 15th, DAY gives
            // the 14th and WEEK subtracts six more to give the 8th. MONTH gives the last day of
            // the previous month, and YEAR gives the last day of the previous year.
            var date = app.AppSettings.GastroToday.AddDays(-1);
            if (type == ReviewPeriod.WEEK)
            {
                date = date.AddDays(-6);
            }
            else if (type == ReviewPeriod.MONTH)
            {
                date = new DateTime(app.AppSettings.GastroToday.Year, app.AppSettings.GastroToday.Month, 1);
                date = date.AddDays(-1);
            }
            else if (type == ReviewPeriod.YEAR)
            {
                date = new DateTime(app.AppSettings.GastroToday.Year, 1, 1);
                date = date.AddDays(-1);
            }
            SaveSelectedPeriod(date, type);
        }

        private ReviewPeriod ConvertPeriod(string period)
        {
            switch (period)
            {
                case "day":
                    return ReviewPeriod.DAY;
                case "week":
                    return ReviewPeriod.WEEK;
                case "month":
                    return ReviewPeriod.MONTH;
                case "year":
                    return ReviewPeriod.YEAR;
            }
            // Strings not listed, including null, fall back to DAY.
            return ReviewPeriod.DAY;
        }

        private void SetSelectablePeriod(string period)
        {
            switch (period)
            {
                case "day":
                    // The day picker cannot go past GastroToday, and its result goes through
                    // SetDateResult as a DAY period.
                    UserDialogs.Instance.DatePrompt(new DatePromptConfig
                    {
                        MaximumDate = app.AppSettings.GastroToday,
                        OnAction = (res) => { SetDateResult(res, ConvertPeriod(period)); },
                        OkText = Localize.GetString("ok"),
                        CancelText = Localize.GetString("cancel"),
                        IsCancellable = true,
                    });
                    break;
                case "week":
                    var weekSelection = new TimePeriodSelection.WeekSelectionVew(this);
                    // The week or month picker is queued on the main thread. This menu's overlay
                    // is hidden without raising Closed, then the picker is shown as a new overlay
                    // on half-opaque black.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await HideOverlay(false, true);
                        app.TopPage.ShowOverlay(weekSelection, Color.Black, 0.5);
                    });
                    break;
                case "month":
                    var monthSelection = new TimePeriodSelection.MonthSelectionView(this);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await HideOverlay(false, true);
                        app.TopPage.ShowOverlay(monthSelection, Color.Black, 0.5);
                    });
                    break;
                case "year":
                    var config = new ActionSheetConfig();
                    config.SetTitle(AppResources.year)
                          .SetUseBottomSheet(true)
                          .SetCancel(Localize.GetString("cancel"), () => SetDateResult(new DatePromptResult(false, app.AppSettings.GastroToday), ReviewPeriod.YEAR));
                    // For i from 1 to 5 the offsets run from -4 to 0, so the sheet lists the
                    // current year and the four before it, oldest first. The years are based on
                    // DateTime.Now, not GastroToday. ParseExact on "yyyy" yields the first of
                    // January of that year.
                    foreach (var year in Enumerable.Range(1, 5).Select(i => DateTime.Now.AddYears(i - 5)).Select(date => date.ToString("yyyy")))
                    {
                        config.Add(year, () => SetDateResult(new DatePromptResult(true, DateTime.ParseExact(year, "yyyy", null)), ReviewPeriod.YEAR));
                    }
                    UserDialogs.Instance.ActionSheet(config);
                    break;
            }
            // This call is not awaited, so the method returns before the overlay has finished
            // hiding.
            HideOverlay(false, false, false);
        }

        public async void SetDateResult(DatePromptResult result, ReviewPeriod reviewPeriod)
        {
            var settings = ((App)Application.Current).AppSettings;
            // The selection is compared as the formatted API date string. Picking the period and
            // start date already stored closes the menu as canceled rather than saving it again.
            if (result.Ok == false || (reviewPeriod == settings.SelectedReviewPeriod && settings.SelectedStartDate == Localize.formatApiDate(result.SelectedDate)))
            {
                await HideOverlay(true, true, true);
            }
            else
            {
                SaveSelectedPeriod(result.SelectedDate, reviewPeriod);
            }
        }

        public async void SaveSelectedPeriod(DateTime date, ReviewPeriod period)
        {
            // With the default arguments, Closed is raised with IsCanceled false before the new
            // range is stored. Because the method is async void, callers such as SetCurrentPeriod
            // return before SetSelectedDateRange runs.
            await HideOverlay();
            await Task.Delay(80);
            ((App)Application.Current).AppSettings.SetSelectedDateRange(Localize.formatApiDate(date), period);
        }
    }
}
