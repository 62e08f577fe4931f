/*
 * Holds one hour's sales figures, both as numbers for a chart and as formatted labels, with
 * SalesComparer ordering buckets by hour.
 */
namespace ManagerAPP.Prognoses;

using System;

internal class Sales
{
    public Sales(int hour) {
        this.Hour = hour;
    }

    public double   Current       { get; set; } = 0;
    public double   Previous      { get; set; } = 0;
    public double   Prediction    { get; set; } = 0;
    public double   Trend         { get; set; } = 0;
    public int      Invoices      { get; set; } = 0;
    public int      Hour          { get; set; } = 0;

    /// <summary>
    /// Adds half an hour so the bar sits in the middle of its hour slot, e.g. hour 3 is plotted at
    /// 3.5.
    /// </summary>
    public double   ChartXValue      => this.Hour + 0.5;
    public double   ChartY0          => this.Current;
    public double   ChartY1          => this.Prediction;
    // For stacked Bar charts y2 must be the different in value between y1 and y0
    // but not the absolute value of y1 else the graph will be wrong
    public double   ChartY2          => this.Trend - this.Prediction;

    public double   TrendPercent { get; set; } = 0;
    public string   TrendAsString   => Localize.formatCurrency(this.Trend, currency: 1, cents: 1);
    public string   CurrentAsString => Localize.formatCurrency(this.Current, currency: 1, cents: 1);
    public string   TotalAsString   => Localize.formatCurrency(this.Current + Trend, currency: 1, cents: 1);
    public string   TrendPercentAsString {
        get {
            // A value of exactly 1000.0 gives an empty label. Magnitudes below 10 keep one decimal
            // (4.2 → "4.2%"), while larger ones use the default format (12.5 → "12.5%").
            if (this.TrendPercent != 1000.0) {
                return string.Format(Math.Abs(this.TrendPercent) < 10.0 ? "{0:F1}%" : "{0}%", this.TrendPercent);
            }
            return "";
        }
    }
    /// <summary>
    /// Shifts the hour by GastroDayBreak and wraps it at 24, e.g. hour 20 with a break of 6 gives
    /// 26 % 24 = 2, shown as "02:00".
    /// </summary>
    public string   HourAsLabel     => string.Format("{0:D2}:00", ((this.Hour + ((App)Xamarin.Forms.Application.Current).AppSettings.GastroDayBreak) % 24));
}

internal class SalesComparer: System.Collections.Generic.IComparer<object>
{
    public int Compare(object x, object y) {
        // Anything that is not Sales counts as hour 0, and the difference of the two hours gives
        // the sort order.
        return (x is Sales ? (x as Sales)!.Hour : 0) - (y is Sales ? (y as Sales)!.Hour : 0);
    }
}
