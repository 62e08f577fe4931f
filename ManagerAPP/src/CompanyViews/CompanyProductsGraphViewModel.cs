/*
 * Computes a top-products breakdown of one day's sales. UpdateModel resets its figures, then sums
 * the sales of positions 1–5 and 6–10 from the ranked list. It also stores each top-five item's
 * share of the total and measures the gap between places 1 and 5. It then raises a change
 * notification for each derived property. Those getters format the stored numbers as currency or
 * percent on every read. The constructor's flag only selects the headline text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
    class CompanyProductsGraphViewModel : ViewModelBase
    {
        /// <summary>
        /// Shares of the total, from 0 to 1, for positions 1–5 at index pos-1; overwritten by each
        /// UpdateModel.
        /// </summary>
        public double[] topFive = new double[5];
        public double total = 0;
        double one2five = 0;
        double six2ten = 0;

        double top5Head = 0;
        double top5HeadPercent = 0;
        bool yesterday;
        bool flipVisible = false;

        public string Headline {
            get { return yesterday ? AppResources.fav_products_yesterday : AppResources.fav_products_today; }
        }


        public bool IsFlipPageVisible {
            get { return flipVisible; }
            set {
                SetProperty(ref flipVisible, value);
            }
        }

        public Command FlipPageCommand { get; set; }

        public CompanyProductsGraphViewModel(bool yesterday = false)
        {
            this.yesterday = yesterday;
        }

        /// <summary>
        /// A null sales record counts as a total of 0, which makes every share 0. A null list
        /// leaves all sums at 0. Records outside positions 1–10 are ignored. A repeated position
        /// overwrites its share but is added to the sums each time.
        /// </summary>
        public void UpdateModel(ManagerAPP.Model.ObvivoDataManager.DataBaseEntities.SumSale sales, IEnumerable<TopFlopPluSaleRecord> topFlopRecords)
        {
            double top1sales = 0, top5sales = 0;
            total = sales == null ? 0 : sales.salesAmount;
            one2five = 0;
            six2ten = 0;
            top5Head = 0;
            top5HeadPercent = 0;
            for (int i = 0; i < topFive.Length; i++)
            {
                topFive[i] = 0;
            }

            if (topFlopRecords != null)
            {
                foreach (TopFlopPluSaleRecord rec in topFlopRecords)
                {
                    if (rec.pos > 0 && rec.pos < 6)
                    {
                        topFive[rec.pos - 1] = total == 0 ? 0 : rec.sales / total;
                        one2five += rec.sales;
                        if (rec.pos == 1)
                            top1sales = rec.sales;
                        if (rec.pos == 5)
                            top5sales = rec.sales;
                    }
                    if (rec.pos > 5 && rec.pos < 11)
                    {
                        six2ten += rec.sales;
                    }
                }
            }
            // Gap between first and fifth place, as an amount and as a fraction of the first. For
            // example, 200 and 50 give 150 and 0.75, which Top5Head shows with "75.0%". This is
            // skipped when no positive first place was found.
            if (top1sales > 0)
            {
                top5Head = top1sales - top5sales;
                top5HeadPercent = top5Head / top1sales;
            }
            // These names must match the properties below exactly, or bound views will not
            // refresh.
            RaisePropertyChanged("TotalSales");
            RaisePropertyChanged("One2FiveSales");
            RaisePropertyChanged("One2FivePercent");
            RaisePropertyChanged("Six2TenSales");
            RaisePropertyChanged("Six2TenPercent");
            RaisePropertyChanged("Eleven2RestSales");
            RaisePropertyChanged("Eleven2RestPercent");
            RaisePropertyChanged("Top1Percent");
            RaisePropertyChanged("Top2Percent");
            RaisePropertyChanged("Top3Percent");
            RaisePropertyChanged("Top4Percent");
            RaisePropertyChanged("Top5Percent");
            RaisePropertyChanged("Top5Head");
        }

        public string TotalSales
        {
            get { return Localize.formatCurrency(total); }
        }

        public string One2FiveSales
        {
            get { return Localize.formatCurrency(one2five); }
        }

        public string One2FivePercent
        {
            get { return formatPercent(total == 0 ? 0 : one2five / total); }
        }

        public string Six2TenSales
        {
            get { return Localize.formatCurrency(six2ten); }
        }

        public string Six2TenPercent
        {
            get { return formatPercent(total == 0 ? 0 : six2ten / total); }
        }

        /// <summary>
        /// The remainder after the top ten. The amount is clamped at 0, but the matching percent
        /// below is not.
        /// </summary>
        public string Eleven2RestSales
        {
            get { return Localize.formatCurrency(Math.Max(0, total - six2ten - one2five)); }
        }

        public string Eleven2RestPercent
        {
            get { return formatPercent(total == 0 ? 0 : (total - one2five - six2ten) / total); }
        }

        public string Top1Percent
        {
            get
            {
                return formatPercent(topFive[0]);
            }
        }
        public string Top2Percent
        {
            get
            {
                return formatPercent(topFive[1]);
            }
        }
        public string Top3Percent
        {
            get
            {
                return formatPercent(topFive[2]);
            }
        }
        public string Top4Percent
        {
            get
            {
                return formatPercent(topFive[3]);
            }
        }
        public string Top5Percent
        {
            get
            {
                return formatPercent(topFive[4]);
            }
        }

        public string Top5Head
        {
            get
            {
                return string.Format("{0} ({1})", Localize.formatCurrency(top5Head), formatPercent(top5HeadPercent));
            }
        }

        /// <summary>
        /// Turns a fraction into one-decimal percent text: 0.1234 becomes "12.3%", and anything
        /// that rounds to 100 or more is shown as "100%".
        /// </summary>
        private string formatPercent(double p)
        {
            p = Math.Round(p * 100, 1);
            if (p >= 100)
            {
                return "100%";
            }
            return string.Format("{0:F1}%", p);
        }

    }

}
