/*
 * Prepares the figures and layout values for a daily turnover panel that shows either today or
 * yesterday, chosen once in the constructor. A caller passes the day's sales summary, the
 * comparison day's summary and, for today, the open sales to update. update stores the numbers and
 * raises change notices for every derived text, count and margin. Currency texts are formatted on
 * each read, so CurrencyChanged only has to re-raise them. The sign of the difference between the
 * day's total and the comparison total becomes a fixed offset that the margin properties turn into
 * vertical layout shifts, and FontSize drives a family of derived font sizes.
 */
using System;
using Xamarin.Forms;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
    class CompanyDaySalesCompleteViewModel : ViewModelBase
    {
        /// <summary>
        /// The day choice cannot change afterwards; every day-dependent text and layout value reads
        /// it.
        /// </summary>
        public CompanyDaySalesCompleteViewModel(bool today = true)
        {
            this.today = today;
        }

        public bool IsToday
        {
            get
            {
                return today;
            }
        }

        public Thickness TotalSalesSplitBoxPadding
        {
            get
            {
                return new Thickness(today ? 2 : 0,
                                     0,
                                     3,
                                     0);
            }
        }

        public Rectangle SalesGridLayoutBounds
        {
            get
            {
                // Proportional bounds: for today the sales grid starts further right and is
                // narrower than for yesterday.
                return new Rectangle(today ? 0.18181818181818182 : 0,
                                     0,
                                     today ? 0.45 : 0.55,
                                     1);
            }
        }

        public Command FlipPageCommand
        {
            get
            {
                return flipPageCommand;
            }
            set
            {
                SetProperty(ref flipPageCommand, value);
            }
        }

        public bool IsFlipPageVisible
        {
            get
            {
                return flipPageVisible;
            }

            set
            {
                SetProperty(ref flipPageVisible, value);
            }
        }

        public String Headline
        {
            get
            {
                if (!today)
                    return AppResources.yesterday_turnover;
                else
                    return AppResources.daily_turnover;
            }
        }


        public String Day
        {
            get
            {
                if (today)
                    return AppResources.today;
                else
                    return AppResources.yesterday;
            }
        }

        public String CompareDay
        {
            get
            {
                if (!today)
                    return AppResources.eightDaysAgo;
                else
                    return AppResources.sevenDaysAgo;
            }
        }


        public String DaySales
        {
            get
            {
                if (today)
                    return AppResources.currentSales;
                else
                    return AppResources.yesterdaySales;

            }
        }

        public void update(Model.ObvivoDataManager.DataBaseEntities.SumSale todaySumSale, Model.ObvivoDataManager.DataBaseEntities.SumSale compareSumSale, Model.OpenSaleRecord openSale = null)
        {
            double cs = 0;

            // A missing summary counts as zero sales.
            if (compareSumSale != null)
            {
                cs = compareSumSale.salesAmount;
            }

            double ts = 0;
            int ti = 0, to = 0;
            double ams = 0, oss = 0;

            if (todaySumSale != null)
            {
                ts = todaySumSale.salesAmount;
                ti = todaySumSale.invoicesCount;
                to = todaySumSale.operatorsCount;

                // The projection and open sales are used only for today; for yesterday both stay
                // zero.
                if (today)
                {
                    ams = todaySumSale.projection;

                    if (openSale != null && openSale.sales > 0)
                    {
                        oss = openSale.sales;
                        // Positive open sales are taken out of the projection so the shown total
                        // of open, booked and projected sales does not count them twice. For
                        // example, a projection of 300 with open sales of 120 gives 180, while a
                        // projection of 100 with open sales of 150 gives -50, which is stored as
                        // 0.
                        ams -= oss;
                    }
                }
            }

            todaySales = ts;
            compareSales = cs;

            countInvoices = ti;
            countOperators = to;
            assumeSales = Math.Max(0, ams);
            openSales = oss;

            // Both sides are truncated to whole units before subtracting, and afterwards only the
            // sign is kept, with a gap of less than 2 in either direction counted as level.
            // Example: a total of 600.7 against 599.9 gives 600 - 599 = 1, so 0; a total of 500
            // against 800 gives -300, so -20.
            diffSales = (int)(openSales + todaySales + assumeSales) - (int)compareSales;

            if (Math.Abs(diffSales) < 2.0)
            {
                diffSales = 0.0;
            } else if (diffSales < 0)
            {
                diffSales = -20.0;
            } else {
                diffSales = 20.0;
            }

            // Each of these properties reads the fields assigned above, so they are raised only
            // after all fields are set.
            RaisePropertyChanged("CompleteSales");
            RaisePropertyChanged("CompareSales");
            RaisePropertyChanged("CompleteSalesMargin");
            RaisePropertyChanged("CompareSalesMargin");
            RaisePropertyChanged("CompareSalesDescriptionPadding");
            RaisePropertyChanged("ActualSalesMargin");
            RaisePropertyChanged("OpenSales");
            RaisePropertyChanged("TodaySales");
            RaisePropertyChanged("AssumeSales");
            RaisePropertyChanged("OperatorCount");
            RaisePropertyChanged("InvoiceCount");
            RaisePropertyChanged("AverageInvoice");
            RaisePropertyChanged("AverageOperator");
        }

        public void CurrencyChanged()
        {
            // Only the currency texts are raised, because counts and margins do not depend on the
            // currency format.
            RaisePropertyChanged("CompleteSales");
            RaisePropertyChanged("CompareSales");
            RaisePropertyChanged("OpenSales");
            RaisePropertyChanged("TodaySales");
            RaisePropertyChanged("AssumeSales");
            RaisePropertyChanged("AverageInvoice");
            RaisePropertyChanged("AverageOperator");
        }

        public Thickness CompleteSalesMargin
        {
            get
            {
                // CompleteSalesMargin and ActualSalesMargin push their boxes down by 20 when the
                // total is below the comparison, while the compare margin and padding use 20 when
                // the total is above it; when level, all are zero.
                return new Thickness(0, diffSales >= 0.0?0.0:-diffSales, 0, 0);
            }
        }

        public Thickness CompareSalesMargin
        {
            get
            {
                return new Thickness(35, diffSales <= 0.0 ? 0.0 : diffSales, today ? 4 : 4, 0);
            }
        }
        public Thickness CompareSalesDescriptionPadding
        {
            get
            {
                return new Thickness(0, 0, diffSales <= 0.0 ? 0.0 : diffSales, 0);
            }
        }
        public Thickness ActualSalesMargin
        {
            get
            {
                return new Thickness(today ? 2 : 0, diffSales >= 0.0 ? 0.0 : -diffSales, today ? 39 : 39, 0);
            }
        }

        public int OperatorCount
        {
            get
            {
                return countOperators;
            }
        }

        public int InvoiceCount
        {
            get
            {
                return countInvoices;
            }
        }

        public String CompleteSales
        {
            get
            {
                // The shown total adds open, booked and projected sales, so it matches the
                // difference computed in update.
                return Localize.formatCurrency(openSales + todaySales + assumeSales, true, -1);
            }
        }

        public String OpenSales
        {
            get
            {
                return Localize.formatCurrency(openSales, true, -1);
            }
        }

        public String TodaySales
        {
            get
            {
                return Localize.formatCurrency(todaySales, true, -1);
            }
        }

        public String AssumeSales
        {
            get
            {
                return Localize.formatCurrency(assumeSales, true, -1);
            }
        }

        public String CompareSales
        {
            get
            {
                return Localize.formatCurrency(compareSales, true, -1);
            }
        }

        public String AverageInvoice
        {
            get
            {
                // Guards against division by zero; the averages use only the booked sales, not the
                // open or projected sales.
                return Localize.formatCurrency(countInvoices > 0 ? todaySales / countInvoices : 0, true, -1);
            }
        }

        public String AverageOperator
        {
            get
            {
                return Localize.formatCurrency(countOperators > 0 ? todaySales / countOperators : 0, true, -1);
            }
        }

        public double BoxSalesValueFontSize
        {
            get
            {
                // Derived sizes are fixed offsets from FontSize; with the default of 12 they range
                // from 6 to 13.
                return fontSize - 1;
            }
        }

        public double BoxSalesTitleFontSize
        {
            get
            {
                return fontSize - 5;
            }
        }

        public double AvgSalesValueFontSize
        {
            get
            {
                return fontSize - 3;
            }
        }

        public double AvgSalesTitleFontSize
        {
            get
            {
                return fontSize - 6;
            }
        }

        public double TotalSalesValueFontSize
        {
            get
            {
                return fontSize + 1;
            }
        }

        public double TotalSalesTextFontSize
        {
            get
            {
                return fontSize - 2;
            }
        }

        public double CompareSalesValueFontSize
        {
            get
            {
                return fontSize - 2;
            }
        }

        public double CompareSalesTextFontSize
        {
            get
            {
                return fontSize - 4;
            }
        }

        public double FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                // Every derived size reads fontSize, so all of them are raised together.
                if (value != fontSize) {
                    fontSize = value;
                    RaisePropertyChanged("BoxSalesValueFontSize");
                    RaisePropertyChanged("BoxSalesTitleFontSize");
                    RaisePropertyChanged("AvgSalesValueFontSize");
                    RaisePropertyChanged("AvgSalesTitleFontSize");
                    RaisePropertyChanged("TotalSalesValueFontSize");
                    RaisePropertyChanged("TotalSalesTextFontSize");
                    RaisePropertyChanged("CompareSalesValueFontSize");
                    RaisePropertyChanged("CompareSalesTextFontSize");
                }
            }
        }


        private Command flipPageCommand;
        private bool flipPageVisible;

        private bool today;
        /// <summary>
        /// Holds only -20, 0 or 20 after update, and starts at 0.
        /// </summary>
        private double diffSales;

        public double openSales;
        private double todaySales;
        private double assumeSales;
        private double compareSales;
        private int countInvoices, countOperators;
        private double fontSize = 12;
    }
}
