/*
 * Shows the weeks of one year as a list, lets the user step between years, and hands a tapped week
 * back to the popup model. The constructor starts on the year of AppSettings.GastroNow, wires a
 * background tap per platform, stores the popup model and then fills the list through
 * initializeView. The year buttons change SelectedYear, rebuild the list with UpdateWeekView and
 * show or hide btnF and btnB. Tapping a row passes its Monday to the popup model, while tapping
 * the background hides the overlay.
 */
using System;
using ManagerAPP.Model.TimeHandler;
using Xamarin.Forms;

namespace ManagerAPP.TimePeriodSelection
{
    public partial class WeekSelectionVew : Xamarin.Forms.ContentView
    {
        private int selectYear;
        public Xamarin.Forms.Label selYear { get { return selectedYear; } }
        public Xamarin.Forms.ListView WeekSelector { get { return weekSelector; } }
        public int SelectedYear { get { return selectYear; } set { selectYear = value; } }
        ReviewPeriodPopupMenuModel reviewPeriodPopupMenuModel;
        private App _app = Application.Current as App;
        private string tempmonth;
        public WeekSelectionVew(ReviewPeriodPopupMenuModel re)
        {
            selectYear = _app.AppSettings.GastroNow.Year;

            DateManagerViewModel modelBase = new DateManagerViewModel();
            this.BindingContext = modelBase;

            InitializeComponent();

            // On iOS the background tap goes to the separate iOSControl element; on Android that
            // element is hidden and disabled, and the tap is attached to the whole view instead.
            // Both paths end in onBackGroundTapped.
            Device.OnPlatform(iOS: () =>
            {

                iOSControl.IsVisible = true;
                iOSControl.IsEnabled = true;
                var tapd = new TapGestureRecognizer();
                tapd.Tapped += (s, e) =>
                {
                    onBackGroundTapped(s, e);
                };

                iOSControl.GestureRecognizers.Add(tapd);

            }, Android: () =>
            {

                iOSControl.IsVisible = false;
                iOSControl.IsEnabled = false;
                var tapd = new TapGestureRecognizer();
                tapd.Tapped += (s, e) =>
                {
                    onBackGroundTapped(s, e);
                };

                this.GestureRecognizers.Add(tapd);

            });

            // Stored for later use by the tap handlers, which only fire after the constructor has
            // finished.
            reviewPeriodPopupMenuModel = re;

            initializeView();
        }

        /// <summary>Initialisiert die Ansicht</summary>
        /// <returns>nothing</returns>
        private void initializeView()
        {
            // The view opens on the current year, so there is no later year to go to and the
            // forward button starts hidden.
            btnF.IsEnabled = false;
            btnF.IsVisible = false;
            selYear.Text = SelectedYear.ToString();
            weekSelector.ItemsSource = UpdateWeekView(SelectedYear);
        }

        /// <summary>Click Event in die Zukunft</summary>
        /// <returns>nothing</returns>
        public void Year_ControlF(object sender, EventArgs e)
        {
            // Only steps forward while below the current year. For example, from 2023 with a
            // current year of 2024 it moves to 2024 and then hides btnF.
            if (SelectedYear < _app.AppSettings.GastroNow.Year)
            {
                btnB.IsEnabled = true;
                btnB.IsVisible = true;
                SelectedYear++;
                weekSelector.ItemsSource = UpdateWeekView(SelectedYear);
                if (SelectedYear == _app.AppSettings.GastroNow.Year)
                {
                    btnF.IsEnabled = false;
                    btnF.IsVisible = false;
                }
            }

            selYear.Text = SelectedYear.ToString();
        }

        /// <summary>Click Event in die Vergangenheit</summary>
        /// <returns>nothing</returns>
        public void Year_ControlM(object sender, EventArgs e)
        {
            // Stepping back makes the forward button usable again, and btnB is hidden once the
            // year reaches 2012.
            if ((SelectedYear) >= 2012)
            {
                btnF.IsEnabled = true;
                btnF.IsVisible = true;
                SelectedYear--;
                weekSelector.ItemsSource = UpdateWeekView(SelectedYear);

                if (SelectedYear == 2012)
                {
                    btnB.IsEnabled = false;
                    btnB.IsVisible = false;
                }
            }

            selYear.Text = SelectedYear.ToString();
        }

        /// <summary>Wählt ein Datum mit Klick aus</summary>
        /// <returns>nothing</returns>
        private void onTappedItem(object sender, ItemTappedEventArgs e)
        {
            DateManagerViewModel tempitem = e.Item as DateManagerViewModel;
            // The Monday of the tapped week is sent as an accepted date result, with
            // ReviewPeriod.WEEK as the period.
            reviewPeriodPopupMenuModel.SetDateResult(new Acr.UserDialogs.DatePromptResult(true, tempitem.MondayDate), ReviewPeriod.WEEK);
        }

        /// <summary>Zeit zu gehen mit drücken des Hintergrundes</summary>
        /// <returns>nothing</returns>
        private async void onBackGroundTapped(object sender, EventArgs e)
        {
            await reviewPeriodPopupMenuModel.HideOverlay(true, true, true);
        }

        private System.Collections.ObjectModel.ObservableCollection<DateManagerViewModel> UpdateWeekView(int year)
        {
            System.Collections.ObjectModel.ObservableCollection<DateManagerViewModel> tempViewModelWeekList = new System.Collections.ObjectModel.ObservableCollection<DateManagerViewModel>();

            DateManager[] weekArray = Localize.GetWeekYear(year);

            // When slot 52 is null the year has only 52 filled weeks, so the loop stops before
            // that slot.
            int lenght = weekArray.Length;
            if (weekArray[52] == null)
                lenght = weekArray.Length - 1;

            tempmonth = weekArray[0].monthName.ToString();
            // The first week always starts a month group, so it is added with the header flag set
            // and the TINT color.
            tempViewModelWeekList.Add(new DateManagerViewModel(weekArray[0].monthName.ToString(), weekArray[0].initialWeek.ToString(), weekArray[0].dateMonday, weekArray[0].dateMonday.AddDays(6), true, AppColor.TINT));

            for (int i = 1; i < lenght; i++)
            {

                // A row opens a new month group when its month name differs from the previous
                // row's. For example, months Jan, Jan, Feb give the flags true, false, true.
                if (!string.Equals(tempmonth, weekArray[i].monthName.ToString()))
                {
                    tempmonth = weekArray[i].monthName.ToString();
                    tempViewModelWeekList.Add(new DateManagerViewModel(weekArray[i].monthName.ToString(), weekArray[i].initialWeek.ToString(), weekArray[i].dateMonday, weekArray[i].dateMonday.AddDays(6), true, AppColor.TINT));
                }
                else
                    tempViewModelWeekList.Add(new DateManagerViewModel(weekArray[i].monthName.ToString(), weekArray[i].initialWeek.ToString(), weekArray[i].dateMonday, weekArray[i].dateMonday.AddDays(6), false));

                // In the current year the list ends with the current week, so later weeks are not
                // listed.
                if (weekArray[i].initialWeek == Localize.GetWeek(_app.AppSettings.GastroNow))
                    if (year == _app.AppSettings.GastroNow.Year)
                        break;
            }
            return tempViewModelWeekList;
        }
    }
}
