/*
 * Pairs a Xamarin.Forms Label with a boolean state flag; the constructor sets both, and the state
 * defaults to false.
 */
using System;
using Xamarin.Forms;

namespace ManagerAPP.TimePeriodSelection
{
    public class MonthSelection
    {
        public Label monthUI { get; set; }

        public Boolean monthState { get; set; }

        public MonthSelection()
        {
        }

        public MonthSelection(Label lb, bool state = false)
        {
            monthUI = lb;
            monthState = state;
        }
    }


}
