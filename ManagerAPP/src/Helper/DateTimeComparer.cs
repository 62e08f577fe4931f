/*
 * Sorts rows for a Syncfusion grid. When x is a ChartGridViewModel.Record, both items' Xvalue
 * fields are compared as DateTime; otherwise their ToString() text is compared. A Descending
 * SortDirection negates the result.
 */
using System;
using System.Collections.Generic;
using Syncfusion.Data;
using ManagerAPP.Model;

namespace ManagerAPP.Helper
{
    public class DateTimeComparer : IComparer<object>, ISortDirection
    {
        public ListSortDirection SortDirection { get; set; }

        public int Compare(object x, object y)
        {
            int compareResult;

            // The type test checks only x; y is then cast to the same record type.
            if (x.GetType() == typeof(ChartGridViewModel.Record))
            {
                compareResult = ((DateTime)((ChartGridViewModel.Record)x).Xvalue).CompareTo((DateTime)((ChartGridViewModel.Record)y).Xvalue);
            }
            else
            {
                compareResult = x.ToString().CompareTo(y.ToString());
            }

            if (this.SortDirection == ListSortDirection.Descending)
            {
                // Negation flips the order, so a result of 1 becomes -1.
                return -compareResult;
            }
            else
            {
                return compareResult;
            }
        }
    }
}
