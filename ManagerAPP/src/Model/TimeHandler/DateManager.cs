/*
 * Two small date helpers. DateManager stores a month name, a starting week (1 unless set) and a
 * date through get/set wrappers over private fields. TimeManager returns today, yesterday, or the
 * date one week back, each at local midnight since they build on DateTime.Today.
 */
using System;

namespace ManagerAPP.Model.TimeHandler
{
    public class DateManager
    {
        string monthname = "";
        public string monthName { get { return this.monthname; } set { this.monthname = value; } }
        private int initialweek = 1;
        public int initialWeek { get { return this.initialweek; } set { this.initialweek = value; } }
        private DateTime datemonday;
        public DateTime dateMonday { get { return this.datemonday; } set { this.datemonday = value; } }

        public DateManager() { }

        public DateManager(string month, int week, DateTime date)
        {
            this.monthName = month;
            this.initialWeek = week;
            this.dateMonday = date;
        }
    }

    public class TimeManager
    {
        public TimeManager() { }

        public DateTime GetCurrentDay()
        {
            return DateTime.Today;
        }
        public DateTime GetYesterDay()
        {
            return DateTime.Today.AddDays(-1);
        }
        /// <summary>
        /// Goes back exactly seven days, so on a Wednesday it returns the previous Wednesday.
        /// </summary>
        public DateTime GetLastWeekDay()
        {
            return DateTime.Today.AddDays(-7);
        }

    }
}
