/*
 * A view model for a modal page that sets up a site picker and a period picker, and keeps a start
 * and end date chosen through a date prompt or cleared by command. Test writes the chosen site,
 * date and period into the shared AppSettings. It then closes this modal page and either pushes a
 * sales SecondLevelControlPage or falls back to one already on the modal stack. Test2 runs a day
 * or range sales query through the app's DataProvider and writes a timing report into TestResult.
 * It shares a CancellationTokenSource with Abort, which cancels the query in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Acr.UserDialogs;
using Xamarin.Forms;
using ManagerAPP.Model;

namespace ManagerAPP
{
    //*******************************************
    //
    // QueryTest ViewModel
    //
    //*******************************************
    internal class QueryTestViewModel : ViewModelBase
    {
        /// <summary>
        /// Buttons owned by the page. Test2 and Abort toggle their IsEnabled so that Close and Test
        /// stay disabled while a query runs.
        /// </summary>
        Button BtClose;
        Button BtTest;
        Button BtAbort;
        private string startDate;
        private string endDate;
        private ICommand onSetDate;
        private ICommand onClearDate;
        private ICommand onClose;             // close button pressed
        private ICommand onTest;              // submit button pressed    
        private ICommand onAbort;
        private bool outputVisible;
        private string testResult;
        IList<string> siteids;
        private int selectedSite;
        public int SelectedSite
        {
            get { return selectedSite; }
            set { SetProperty(ref selectedSite, value); }
        }

        private int selectedPeriod;
        public int SelectedPeriod
        {
            get { return selectedPeriod; }
            set { SetProperty(ref selectedPeriod, value); }
        }


        /// <summary>
        /// Shared by Test2, which creates it when null, and Abort, which cancels it and sets it
        /// back to null so the next run gets a fresh source.
        /// </summary>
        private CancellationTokenSource cancellationToken = null;

        public bool OutputVisible
        {
            get { return outputVisible; }
            set { SetProperty(ref outputVisible, value); }
        }
        public string TestResult
        {
            get { return testResult; }
            set { SetProperty(ref testResult, value); }
        }

        public string StartDate
        {
            get { return startDate; }
            set
            {
                SetProperty(ref startDate, value);
            }
        }
        public string EndDate
        {
            get { return endDate; }
            set
            {
                SetProperty(ref endDate, value);
            }
        }
        public ICommand OnSetDate { get { return onSetDate; } }
        public ICommand OnClearDate { get { return onClearDate; } }
        public ICommand OnClose { get { return onClose; } }
        public ICommand OnTest { get { return onTest; } }
        public ICommand OnAbort { get { return onAbort; } }

        /// <summary>
        /// ctor
        /// </summary>
        public QueryTestViewModel(Button btclose, Button bttest, Button btabort, Picker picker, Picker periodPicker)
        {

            // Dates are held as strings; an empty string means no date, and the end date starts
            // out equal to today's start date.
            BtClose = btclose;
            BtTest = bttest;
            BtAbort = btabort;

            startDate = Localize.formatApiDate(DateTime.Today);
            endDate = startDate;

            onClose = new Command(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
            onTest = new Command(Test);
            onAbort = new Command((t) => Abort());
            onSetDate = new Command<string>((button) => SetDate(button));
            onClearDate = new Command<string>((button) => ClearDate(button));
            testResult = "";
            outputVisible = false;

            siteids = new List<string>();
            foreach (ManagerAPP.Model.ObvivoDataManager.DataBaseEntities.Site site in ((App)Application.Current).DataBase.GetStores())
            {
                // The company pseudo-site is skipped here, so it appears at most once, from the
                // insert below.
                if (site.sitetoken != "__company__")
                {
                    picker.Items.Add(site.site);
                    siteids.Add(site.sitetoken);
                }
            }
            // picker.Items and siteids are filled in step so a picker index maps straight to a
            // token. For two stores A and B the picker reads Company, A, B and siteids reads
            // __company__, tokenA, tokenB; a single store gets no Company entry.
            if (siteids.Count > 1)
            {
                picker.Items.Insert(0, "Company");
                siteids.Insert(0, "__company__");
            }
            // Set to -1 when there are no stores, which Test and Test2 read as "no site selected".
            if (siteids.Count == 0)
            {
                selectedSite = -1;
            }
            else
            {
                selectedSite = 0;
            }

            // Index 0 is a blank entry. Test casts the picker index straight to ReviewPeriod, so
            // this order must match the enum's numeric values. The default of 1 selects DAY.
            periodPicker.Items.Add("");
            periodPicker.Items.Add("DAY");
            periodPicker.Items.Add("WEEK");
            periodPicker.Items.Add("MONTH");
            periodPicker.Items.Add("YEAR");
            selectedPeriod = 1;
        }

        private void SetDate(string button)
        {
            // The date prompt caps the choice at today. The button argument ("start" or "end") is
            // passed through to the callback so it knows which field to fill.
            UserDialogs.Instance.DatePrompt(new DatePromptConfig
            {
                MaximumDate = DateTime.Today,
                OnAction = result => SetDateResult(result, button),
                IsCancellable = true
            });
        }
        private void SetDateResult(DatePromptResult result, string button)
        {
            if (result.Ok)
            {
                // Dates from the prompt are written as zero-padded yyyy-MM-dd, so the string
                // comparison below follows calendar order.
                string sdate = result.SelectedDate.ToString("yyyy-MM-dd");
                if (button == "start")
                {
                    StartDate = sdate;
                }
                if (button == "end")
                {
                    EndDate = sdate;
                }
                // A nonblank end date is dropped when there is no start date or when it falls
                // before the start date.
                if (!string.IsNullOrWhiteSpace(EndDate))
                {
                    if (startDate.Length == 0)
                    {
                        EndDate = "";
                    }
                    else if (string.Compare(startDate, endDate) > 0)
                    {
                        EndDate = "";
                    }
                }
                // This also clears the end date when start is empty, even if the end date was
                // already blank.
                if (startDate.Length == 0)
                {
                    EndDate = "";
                }
            }
        }
        /// <summary>
        /// Any argument other than "start" or "end" changes nothing.
        /// </summary>
        private void ClearDate(string button)
        {
            if (button == "start")
            {
                StartDate = "";
            }
            if (button == "end")
            {
                EndDate = "";
            }
        }

        private void Abort()
        {
            if (cancellationToken != null)
            {
                // Cancellation reaches the query through the token Test2 already passed in. Test2
                // turns the buttons back on when the awaited call returns.
                cancellationToken.Cancel();
                cancellationToken = null;
                BtAbort.IsEnabled = false;
            }
        }

        private async void Test()
        {

            // When no site is selected, the company pseudo-site is used.
            string siteid = "__company__";
            if (selectedSite != -1)
            {
                siteid = siteids.ElementAt(selectedSite);
            }

            AppSettings appSettings = ((App)Application.Current).AppSettings;
            appSettings.SelectedSite = siteid;

            // A missing start date falls back to today in the API date format. Period index 0 (the
            // blank entry) is treated as DAY.
            string date = String.IsNullOrEmpty(startDate)?Localize.formatApiDate(DateTime.Now):startDate;
            appSettings.SetSelectedDateRange(date, selectedPeriod==0?ReviewPeriod.DAY:(ReviewPeriod)selectedPeriod);
            // Scan the modal stack: if a SecondLevelControlPage is already open, this page only
            // closes and that page shows the new settings.
            bool modalPage = true;

            foreach (Page page in Application.Current.MainPage.Navigation.ModalStack)
            {
                if (page is SecondLevelControlPage)
                {
                    modalPage = false;
                    break;
                }
            }

            // The argument is the animated flag. The close is animated when an existing page is
            // found and not animated when a new page is pushed straight after. The push is not
            // awaited.
            await Application.Current.MainPage.Navigation.PopModalAsync(!modalPage);
            if (modalPage)
            {
                Application.Current.MainPage.Navigation.PushModalAsync(new SecondLevelControlPage(SecondLevelControlPage.PageType.Sales));
            }
        }

        private async void Test2()
        {
            BtClose.IsEnabled = false;
            BtTest.IsEnabled = false;
            BtAbort.IsEnabled = true;
            OutputVisible = false;
            TestResult = "";

            DataProvider dataProvider = ((App)Application.Current).dataProvider;
            string siteToken = "";
            if (selectedSite != -1)
            {
                siteToken = siteids.ElementAt(selectedSite);
            }

            // The timer starts before the query so the elapsed time includes the network call.
            DateTime start = DateTime.Now;
            if (cancellationToken == null)
            {
                cancellationToken = new CancellationTokenSource();
            }

            // A blank end date selects the per-day query; otherwise the start-to-end range query
            // is used.
            if (String.IsNullOrWhiteSpace(endDate))
            {

                DaySalesResult dayResult = await dataProvider.QueryDaySales(siteToken, startDate, cancellationToken.Token);

                TimeSpan elapsed = DateTime.Now.Subtract(start);
                // Milliseconds are built from the minute, second and millisecond parts; for 1 min
                // 2 s 345 ms this gives (60+2)*1000+345 = 62345.
                String msg = string.Format("{3}ms: {0} {1} {2}", dayResult.status, dayResult.siteid, dayResult.date, ((elapsed.Minutes * 60 + elapsed.Seconds) * 1000) + elapsed.Milliseconds);

                if (dayResult.status == DataResult.Status.Ok)
                {
                    msg += "\n        Sales Invoices Opera. ";
                    foreach (SaleRecord sale in dayResult.sales)
                    {
                        // Each sale adds one line: the two-digit start hour, then receipts,
                        // invoices and operators right-aligned to 10, 8 and 6 characters, then the
                        // end date.
                        msg = string.Format("{0}\n{1:D2} {2,10} {3,8} {4,6} {5}", msg, sale.startdate.Hour, sale.receipts, sale.invoices, sale.operators, Localize.formatApiDate(sale.enddate));
                    }
                }

                TestResult = msg;
            }
            else
            {
                SaleResult saleResult = await dataProvider.QuerySales(siteToken, startDate, endDate, cancellationToken.Token);

                TimeSpan elapsed = DateTime.Now.Subtract(start);
                String msg = string.Format("{4}ms: {0} {1} {2} {3}", saleResult.status, saleResult.siteid, saleResult.startDate, saleResult.endDate, ((elapsed.Minutes * 60 + elapsed.Seconds) * 1000) + elapsed.Milliseconds);
                if (saleResult.status == DataResult.Status.Ok)
                {
                    // A range result is a single aggregated sale, shown as one line with short
                    // labels and its start and end dates.
                    msg = string.Format("{0}\ns={1} r={2} o={3} {4} {5}", msg, saleResult.sale.receipts, saleResult.sale.invoices, saleResult.sale.operators, Localize.formatApiDate(saleResult.sale.startdate), Localize.formatApiDate(saleResult.sale.enddate));
                }
                TestResult = msg;
            }

            // The output and the Close and Test buttons are shown again, and Abort is disabled,
            // after either query path finishes.
            OutputVisible = true;
            BtClose.IsEnabled = true;
            BtTest.IsEnabled = true;
            BtAbort.IsEnabled = false;

        }  
    }
}
