/*
 * A month picker for a review period: twelve labels show the short month names, the year can be
 * stepped back and forth, and the chosen month is sent to the owning popup model. Three values
 * travel together: SelectedYear, the 1-based s_month, and enabledMonth, its 0-based array index.
 * In the current year, months after the current one are greyed out and have no tap recognizer. The
 * year buttons, tap handler and SelectMonth keep these flags, recognizers and highlight in step.
 */
using System;

using Xamarin.Forms;
using ManagerAPP.GlobalizationHandler.Languages;
using Acr.UserDialogs;

namespace ManagerAPP.TimePeriodSelection
{
    public partial class MonthSelectionView : ContentView
    {

        /// <summary>
        /// Exposes the year label from the XAML, which every year change rewrites.
        /// </summary>
        public Label selYear =>selectedYear;


        /// <summary>
        /// s_month is the 1-based month that ConfirmSelection uses, and enabledMonth is always set
        /// to s_month - 1, the index of the highlighted label.
        /// </summary>
        int s_month;
        int enabledMonth;


        /// <summary>
        /// currentmonth is 1-based, so in the current year the labels at index currentmonth and
        /// above are future months.
        /// </summary>
        int currentmonth;
        int selectYear;
        App _app = Application.Current as App;

        ReviewPeriodPopupMenuModel reviewPeriodPopupMenuModel;

        bool taprecognizer;

        /// <summary>
        /// Loads today's month and year from the app settings; the other constructor chains here
        /// first so those values exist before the view is built.
        /// </summary>
        public MonthSelectionView()
        {
            currentmonth = _app.AppSettings.GastroNow.Month;
            selectYear = _app.AppSettings.GastroNow.Year;

        }

        public int SelectedYear
        {
            set
            {
                selectYear = value;
            }
            get
            {
                return selectYear;
            }
        }


        /// <summary>
        /// A single recognizer is shared by every tappable label, so Remove detaches it by
        /// reference.
        /// </summary>
        TapGestureRecognizer monthtapped = new TapGestureRecognizer();

        /// <summary>
        /// Index i holds month i + 1; monthState decides whether AddGestureRecognizer attaches the
        /// tap recognizer.
        /// </summary>
        MonthSelection[] accessibleMonths = new MonthSelection[12];

        public MonthSelectionView(ReviewPeriodPopupMenuModel re) : this()
        {
            reviewPeriodPopupMenuModel = re;

            monthtapped.Tapped += OnTapGestureRecognizerTapped;

            InitializeComponent();

            // The forward button starts hidden because the view opens on the current year.
            btnF.IsEnabled = false;
            btnF.IsVisible = false;

            accessibleMonths = new MonthSelection[] { new MonthSelection(m1, false), new MonthSelection(m2, false), new MonthSelection(m3, false), new MonthSelection(m4, false), new MonthSelection(m5, false), new MonthSelection(m6, false), new MonthSelection(m7, false), new MonthSelection(m8, false), new MonthSelection(m9, false), new MonthSelection(m10, false), new MonthSelection(m11, false), new MonthSelection(m12, false) };

            // Must run after the array exists because it highlights the current month by index.
            InitializeView(accessibleMonths);

            // Greys the future months, e.g. currentmonth 4 greys indices 4 to 11 (May to
            // December).
            for (int i = currentmonth; i < accessibleMonths.Length; i++)
            {
                accessibleMonths[i].monthUI.TextColor = AppColor.S100;
                accessibleMonths[i].monthUI.BackgroundColor = Color.White;
            }

            // Only months up to the current one are flagged, so future labels get no recognizer.
            EnableMonth(accessibleMonths, currentmonth);

            AddGestureRecognizer(accessibleMonths);

            selYear.Text = SelectedYear.ToString();

            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order.
            Cancel.TextColor = Device.OnPlatform(Color.Black, Color.Black, Color.Default);
            Cancel.Text = AppResources.cancel;


            Confirm.TextColor = Device.OnPlatform(Color.Black, Color.Black, Color.Default);
            Confirm.Text = AppResources.confirm;

        }

        void InitializeView(MonthSelection[] componenets)
        {

            s_month = currentmonth;
            enabledMonth = currentmonth - 1;

            for (int i = 0; i < 12; i++)
            {
                // The label text is parsed back into a month number in the tap handler, so it must
                // stay a short month name.
                componenets[i].monthUI.Text = Localize.shortMonthNames[i];
            }
            SelectMonth(accessibleMonths[enabledMonth].monthUI);
        }

        /// <summary>
        /// Steps forward one year, up to the current year.
        /// </summary>
        public void Year_ControlF(object sender, EventArgs e)
        {

            if (SelectedYear < _app.AppSettings.GastroNow.Year)
            {
                btnB.IsEnabled = true;
                btnB.IsVisible = true;

                SelectedYear = SelectedYear + 1;

                if (SelectedYear == _app.AppSettings.GastroNow.Year)
                {
                    btnF.IsEnabled = false;
                    btnF.IsVisible = false;
                    // Removing first keeps a label from collecting the recognizer twice. After a
                    // past year every month is flagged, so all twelve get it, and SelectMonth
                    // below strips it from the future months again.
                    RemoveGestureRecognizer(accessibleMonths);
                    AddGestureRecognizer(accessibleMonths);

                    // The kept month is used only if it is not in the future, e.g. currentmonth 4
                    // with October chosen (enabledMonth 9) gives 10 > 4, so the selection falls
                    // back to April.
                    if ((enabledMonth+1) <= currentmonth)
                    {
                        


                        SelectMonth(accessibleMonths[enabledMonth].monthUI);
                    }
                    else
                    {
                        s_month = currentmonth;
                        enabledMonth = s_month - 1;

                        SelectMonth(accessibleMonths[enabledMonth].monthUI);
                    }

                    // Clears the flags of future months so later AddGestureRecognizer calls skip
                    // them.
                    DisableMonth(accessibleMonths, currentmonth);
                }
            }
            selYear.Text = SelectedYear.ToString();

        }

        /// <summary>
        /// Steps back one year; 2012 is the lowest year offered, and the back button is hidden on
        /// reaching it.
        /// </summary>
        public void Year_ControlM(object sender, EventArgs e)
        {
            if (SelectedYear>= 2012)
            {
                RemoveGestureRecognizer(accessibleMonths);
                btnF.IsEnabled = true;
                btnF.IsVisible = true;
                SelectedYear = SelectedYear - 1;

                

                if ((SelectedYear) == 2012)
                {
                    btnB.IsEnabled = false;
                    btnB.IsVisible = false;
                }

                // In any past year all twelve months become selectable.
                EnableMonth(accessibleMonths, 12);
                AddGestureRecognizer(accessibleMonths);

            }
            selYear.Text = SelectedYear.ToString();
            // Reuses the previous index, so the same month stays highlighted in the new year.
            UnSelectMonth(accessibleMonths);
            SelectMonth(accessibleMonths[enabledMonth].monthUI);
        }

        void OnTapGestureRecognizerTapped(object sender, EventArgs args)
        {
            Label tappedLabel = (Label)sender;
            string monthName = tappedLabel.Text;

            SelectMonth(tappedLabel);

            // Turns the tapped label's text back into a 1-based month number.
            s_month = Localize.GetMonthNumber(monthName, true);
            enabledMonth = s_month - 1;

            taprecognizer = true;


        }

        /// <summary>
        /// Clearing every highlight first keeps at most one month selected; it also disables
        /// Confirm, which is then re-enabled.
        /// </summary>
        void SelectMonth(Label selectedLabel)
        {
            UnSelectMonth(accessibleMonths);
            selectedLabel.TextColor = Color.White;
            selectedLabel.BackgroundColor = AppColor.TINT;

            Confirm.IsEnabled = true;
        }

        void UnSelectMonth(Label selectedLabel)
        {
            selectedLabel.TextColor = Device.OnPlatform(Color.Default, Color.Default, Color.Default);
            selectedLabel.BackgroundColor = Color.White;

            Confirm.IsEnabled = false;
        }

        /// <summary>
        /// For past years it resets all labels. For the current year it resets labels up to the
        /// current month, then greys later ones and removes their recognizer. When currentmonth is
        /// 12 there are no future months to grey.
        /// </summary>
        void UnSelectMonth(MonthSelection[] selectedLabel)
        {
            Confirm.IsEnabled = false;

            if (SelectedYear != _app.AppSettings.GastroNow.Year)
            {
                foreach (var item in selectedLabel)
                {
                    item.monthUI.TextColor = Device.OnPlatform(Color.Default, Color.Default, Color.Default);
                    item.monthUI.BackgroundColor = Color.White;
                }
            }
            else
            {
                for (int i = 0; (i != currentmonth) && (i < 12); i++)
                {
                    selectedLabel[i].monthUI.TextColor = Device.OnPlatform(Color.Default, Color.Default, Color.Default);
                    selectedLabel[i].monthUI.BackgroundColor = Color.White;

                }
                if (currentmonth != (12))
                {
                    for (int i = currentmonth; i < selectedLabel.Length; i++)
                    {
                        selectedLabel[i].monthUI.TextColor = AppColor.S100;
                        selectedLabel[i].monthUI.BackgroundColor = Color.White;
                        selectedLabel[i].monthUI.GestureRecognizers.Remove(monthtapped);
                    }
                }
            }
        }

        /// <summary>
        /// Flags the first currentMonth labels as tappable without touching the rest.
        /// </summary>
        void EnableMonth(MonthSelection[] SelectedLables, int currentMonth)
        {
            for (int i = 0; i < currentMonth; i++)
            {
                SelectedLables[i].monthState = true;
            }
        }

        /// <summary>
        /// Clears the flag from index currentMonth through December.
        /// </summary>
        void DisableMonth(MonthSelection[] SelectedLables, int currentMonth)
        {

            for (int i = currentMonth; i < 12; i++)
            {
                SelectedLables[i].monthState = false;
            }
        }

        void AddGestureRecognizer(MonthSelection[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                if (controls[i].monthState)
                {
                    controls[i].monthUI.GestureRecognizers.Add(monthtapped);
                }
            }

        }

        void RemoveGestureRecognizer(MonthSelection[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].monthUI.GestureRecognizers.Remove(monthtapped);
            }
        }


        void CancelSelection(object sender, EventArgs args)
        {
            // A cancel reports false with today's date.
            reviewPeriodPopupMenuModel.SetDateResult(new DatePromptResult(false, _app.AppSettings.GastroNow), ReviewPeriod.MONTH);


        }
        void ConfirmSelection(object sender, EventArgs args)
        {



            // The result is always the first day of the chosen month in SelectedYear.
            var selectd_date = new DateTime(SelectedYear, s_month, 1);
            reviewPeriodPopupMenuModel.SetDateResult(new DatePromptResult(true, selectd_date), ReviewPeriod.MONTH);


        }

        private async void onBackGroundTapped(object sender, EventArgs e)
        {

            // A tap on the background closes the overlay.
            await reviewPeriodPopupMenuModel.HideOverlay(true, true,true);
        }


    }
}
