using System;
using Xamarin.Forms;

namespace ManagerAPP.TimePeriodSelection
{
    public class DateManagerViewModel : ViewModelBase
	{
		private string month;
		private string weekNumber;
		private DateTime mondayDate;
		private DateTime sundayDate;
		private bool showMonth;

        /// <summary>
        /// This is used to show the month for 1st day of month 
		/// to show lable in the calendar.
        /// </summary>
        public string Month
		{
			get { return month; }
			set { SetProperty(ref month, value, nameof(Month)); }
		}
        /// <summary>
        /// Monday Date of the week
        /// </summary>
		public DateTime MondayDate
        {
            get{ return mondayDate; }
			set { SetProperty(ref mondayDate, value, nameof(MondayDate)); }
        }
        /// <summary>
        /// Sunday Date of the week
        /// </summary>
		public DateTime SundayDate
        {
            get { return sundayDate; }
			set { SetProperty(ref sundayDate, value, nameof(SundayDate)); }
        }

        /// <summary>
        /// This is used to show the week number in the 
		/// calendar for each date number .
        /// </summary>
        public string WeekNumber
		{
			get { return weekNumber; }
			set
			{
				SetProperty(ref weekNumber, value, nameof(WeekNumber));
			}
		}

        /// <summary>
        /// This is used to show/hide the month label.
        /// </summary>
        public bool ShowMonth
		{
			get { return showMonth; }
			set { SetProperty(ref showMonth, value, nameof(ShowMonth)); }
		}
        /// <summary>
        /// This is used set the Week color.
        /// </summary>
		public Color WeekNumberColor
        {
            // Unlike the other properties, this one does not go through SetProperty when it is
            // assigned.
            get;
            set;
        }



        /// <summary>
        /// Leaves the strings null, the dates at DateTime.MinValue and ShowMonth false.
        /// </summary>
        public DateManagerViewModel()
		{

		}
        /// <summary>
        /// Constructor to intialize the class members.
        /// </summary>
        public DateManagerViewModel(string monthi, string week,DateTime mondaydate,DateTime sundaydate, Boolean visibility = false, Color? color=null)
		{
			// Backing fields are assigned directly, so SetProperty is not called while the object
			// is being constructed.
			month = monthi;
			weekNumber = week;
            mondayDate = mondaydate;
            sundayDate = sundaydate;
			showMonth = visibility;
			// Color is a struct and cannot be a compile-time default, so the parameter is nullable
			// and null maps to Color.Default.
			WeekNumberColor = color ?? Color.Default;
            

        }
    }
}
