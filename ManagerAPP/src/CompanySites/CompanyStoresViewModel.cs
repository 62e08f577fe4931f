/*
 * Builds the display state for one company site in a site list. The constructor derives two text
 * lines from the site's name, street and town, and decides whether a licence-expiry warning
 * applies. Later calls feed in sales figures: SetSales and SetOpenSale store a record and, when
 * asked, recompute the display strings and colors from it. The open-sale variant also reads the
 * stored SumSale as its reference, so the SumSale should be set first. Every sales getter returns
 * empty text or AppColor.S000 while the contract is below Basic. CompareTo orders sites by their
 * first and then second display line.
 */
using System;
using Xamarin.Forms;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.Model;
using ManagerAPP.GlobalizationHandler.Languages;
using Acr.UserDialogs;

namespace ManagerAPP
{
    class CompanyStoresViewModel : ViewModelBase, IComparable<CompanyStoresViewModel>
    {
        /// <summary>
        /// Last SumSale passed to SetSales; update(OpenSaleRecord) uses its salesAmount as the
        /// reference for the trend, so it must already be set for a trend to appear there.
        /// </summary>
        private SumSale actualSale;
        private OpenSaleRecord openSale;
        public string SiteToken { get; set; }
        public CompanyStoresViewModel(Site store)
        {
            string address = null;
            string siteName = store.site;
            string siteTown = null;

            var app = Application.Current as App;

            // The numeric contract field is cast once here; every getter below compares it with
            // Basic.
            contract = (ContractType)store.contract;
            if (contract >= ContractType.Basic)
            {
                // The warning only arises for licensed sites whose expiry is still after the app's
                // current day and at most 28 days away.
                if (store.expires > app.AppSettings.GastroToday)
                {
                    if (store.expires.Subtract(app.AppSettings.GastroToday).TotalDays <= 28)
                    {
                        // Whole days are truncated, so 3.7 days left gives 3; ShowExpiresWarning
                        // picks its message from this count.
                        expires = (int)(store.expires.Subtract(app.AppSettings.GastroToday).TotalDays);
                        showWarning = true;
                    }
                }
            }

            SiteToken = store.sitetoken;

            // The street number is appended only when a non-blank street exists; a number without
            // a street is dropped.
            if (!string.IsNullOrWhiteSpace(store.street))
            {
                address = store.street;
                if (store.streetno != null)
                {
                    address += " " + store.streetno;
                }
            }
            if (!string.IsNullOrWhiteSpace(store.town))
            {
                siteTown = store.town;
            }

            string firstLine = " ";
            string secondLine = " ";
            // The first line is chosen by priority: name, then address, then town. Whichever part
            // is used is cleared so it does not repeat on the second line. Both lines start as a
            // single space, so the bound text is never null.
            if (!string.IsNullOrWhiteSpace(siteName))
            {
                firstLine = siteName;
            }
            else if (!string.IsNullOrWhiteSpace(address))
            {
                firstLine = address;
                address = null;
            }
            else if (!string.IsNullOrWhiteSpace(siteTown))
            {
                firstLine = siteTown;
                siteTown = null;
            }


            // Because secondLine starts as " ", which counts as whitespace, an address without a
            // town is used on its own, and an address with a town becomes "town, address".
            if (!string.IsNullOrWhiteSpace(siteTown))
            {
                secondLine = siteTown;
            }
            if (!string.IsNullOrWhiteSpace(address))
            {
                if (string.IsNullOrWhiteSpace(secondLine))
                {
                    secondLine = address;
                }
                else
                {
                    secondLine = string.Format("{0}, {1}", secondLine, address);
                }
            }
            // SiteStreet holds the first display line and SiteTown the second, whatever parts they
            // were built from; CompareTo sorts on these fields.
            this.SiteTown = secondLine;
            this.SiteStreet = firstLine;
            // Sales fields start empty and neutral until SetSales or SetOpenSale is called with
            // update set to true.
            SiteSales = "";
            SalesDiff = "";
            TotalSales = "";
            OperatorsAndInvoices = "";
            BackgroundColorSalesDiff = AppColor.S000;
            textColorSalesDiff = AppColor.S000;
        }

        private string siteStreet;
        public string SiteStreet
        {
            get { return siteStreet; }
            set
            {
                SetProperty(ref siteStreet, value);
            }
        }
        private string siteTown;
        public string SiteTown
        {
            get { return siteTown; }
            set
            {
                SetProperty(ref siteTown, value);
            }
        }

        private string siteSales;
        public string SiteSales
        {
            // The stored value is kept but hidden while the contract is below Basic; the same rule
            // applies to every sales getter below.
            get { return contract < ContractType.Basic ? "" : siteSales;  }
            set
            {
                SetProperty(ref siteSales, value);
            }
        }

        private string salesDiff;
        public string SalesDiff
        {
            get { return contract < ContractType.Basic ? "" : salesDiff; }
            set
            {
                SetProperty(ref salesDiff, value);
            }
        }
       
        private string operatorsAndInvoices;
        public string OperatorsAndInvoices
        {
            get { return contract < ContractType.Basic ? "" : operatorsAndInvoices; }
            set
            {
                SetProperty(ref operatorsAndInvoices, value);
            }
        }

        private Color backgroundColorSalesDiff;
        public Color BackgroundColorSalesDiff
        {
            get { return contract < ContractType.Basic ? AppColor.S000 : backgroundColorSalesDiff; }
            set
            {
                SetProperty(ref backgroundColorSalesDiff, value);
            }
        }
        
        private Color textColorSalesDiff;
        public Color TextColorSalesDiff
        {
            get { return contract < ContractType.Basic ? AppColor.S000 : textColorSalesDiff; }
            set
            {
                SetProperty(ref textColorSalesDiff, value);
            }
        }

        private string totalSales;
        public string TotalSales
        {
            get { return contract < ContractType.Basic ? "" : totalSales; }
            set
            {
                SetProperty(ref totalSales, value);
            }
        }

        /// <summary>
        /// Set only in the constructor, so no change notification is ever raised for it.
        /// </summary>
        private bool showWarning = false;
        public bool ShowWarning 
        { 
            get { return showWarning; } 
        }

        public Command CmdShowExpiresWarning
        {
            // A new Command is created on each read; when no warning applies the result is null,
            // so a bound tap does nothing.
            get { return showWarning ? new Command(this.ShowExpiresWarning) : null; }
        }

        ContractType contract;

        int expires;
        private async void ShowExpiresWarning()
        {
            var config = new AlertConfig();
            config.OkText = AppResources.ok;
            // More than one day left uses the message that takes the day count; 0 or 1 days use
            // the second message, which has no number.
            if (expires > 1)
            {
                config.Message = string.Format(AppResources.SiteNoLicenceMsg, expires);
            }
            else
            {
                config.Message = AppResources.SiteNoLicenceMsg2;
            }
            config.Title = AppResources.SiteNoLicenceTitle;
            await UserDialogs.Instance.AlertAsync(config);
        }

        /// <summary>
        /// Unlicensed sites get S100 for the background and for both text lines, while
        /// ShowNoLicence turns true.
        /// </summary>
        public Color BackgroundColor
        {
            get { return contract < ContractType.Basic ? AppColor.S100: AppColor.S000; }
        }
        
        public Color Line1TextColor
        {
            get { return contract < ContractType.Basic ? AppColor.S100 : AppColor.S700; }
        }
        
        public Color Line2TextColor
        {
            get {
                
                return contract < ContractType.Basic ? AppColor.S100 : AppColor.S300; }
        }

        public bool ShowNoLicence
        {
            get { return contract < ContractType.Basic; }
        }

        /// <summary>
        /// The record is stored even when update is false, so a later SetOpenSale with update true
        /// can still use it as its reference.
        /// </summary>
        public void SetSales(ManagerAPP.Model.ObvivoDataManager.DataBaseEntities.SumSale actualSales, bool update)
        {
            actualSale = actualSales;
            if (update)
            {
                this.update(actualSales);
            }
        }
        
        public SumSale SaleRecord
        {
            get { return actualSale; }
        }

        public void SetOpenSale(OpenSaleRecord openSale, bool update)
        {
            this.openSale = openSale;
            if(update)
            {
                this.update(openSale);
            }
        }

        public OpenSaleRecord OpenSaleRecord
        {
            get { return openSale; }
        }

        /// <summary>
        /// Compares the open sale with the stored SumSale. The trend stays at the sentinel 1000
        /// unless both amounts are positive. Example: sales 450 against a salesAmount of 500 gives
        /// 90, shown as "90%". A null open sale leaves the sales and invoice figures at 0.
        /// </summary>
        private void update(OpenSaleRecord openSale)
        {
            double sales = 0;
            double salesProj = 0;
            double invoices = 0;
            // Any trend of 1000 or more means no trend and blanks SalesDiff.
            double trend = 1000;

            if (openSale != null)
            {
                sales = openSale.sales;
                invoices = openSale.invoices;
            }
            if (actualSale != null)
            {
                salesProj = actualSale.salesAmount;
                if (sales > 0 && salesProj > 0)
                    trend = sales / salesProj * 100;
            }
            
            // Unlike the SumSale path, the trend here never colors the badge: the background stays
            // S000 and the text uses S700.
            BackgroundColorSalesDiff = AppColor.S000;
            SiteSales = Localize.formatCurrency(sales, false, -1, 1);
            TotalSales = Localize.formatCurrency(salesProj, false, -1, 1);
            OperatorsAndInvoices = string.Format(AppResources.SitesPage_OpenInvoices, invoices);

            if (trend < 1000)
            {
                // Magnitudes of 10 or more show as whole percents and smaller ones with one
                // decimal, so 7.46 becomes "7.5%".
                if (Math.Abs(trend) >= 10)
                {
                    SalesDiff = ((int)(Math.Round(trend))).ToString() + "%";
                }
                else
                {
                    SalesDiff = Math.Round(trend, 1).ToString("F1") + "%";
                }
            }
            else
            {
                SalesDiff = "";
            }

            TextColorSalesDiff = AppColor.S700;
        }

        /// <summary>
        /// A null record resets all figures to zero and hides the trend. The projected total is
        /// sales plus the record's projection, and the trend comes precomputed from the record.
        /// </summary>
        private void update(SumSale actualSales)
        {
            double sales = 0;
            double salesProj = 0;
            int operators = 0;
            int invoices = 0;
            double Trend = 1000;

            if (actualSales != null)
            {
                sales = actualSales.salesAmount;
                salesProj = sales + actualSales.projection;
                operators = actualSales.operatorsCount;
                invoices = actualSales.invoicesCount;
                Trend = actualSales.trend;
            }

            SiteSales = Localize.formatCurrency(sales, false, -1, 1);
            TotalSales = Localize.formatCurrency(salesProj, false, -1, 1);
            OperatorsAndInvoices = string.Format(AppResources.SitesPage_OperatorsAndInvoices, operators, invoices);

            if (Trend < 1000)
            {
                if (Math.Abs(Trend) >= 10)
                {
                    SalesDiff = ((int)(Math.Round(Trend))).ToString() + "%";
                }
                else
                {
                    SalesDiff = Math.Round(Trend, 1).ToString("F1") + "%";
                }

                // A trend above 0.5 gets the hex color, one below -0.5 gets P07, and values from
                // -0.5 to 0.5 get the neutral S200.
                if (Trend > 0.5)
                {
                    BackgroundColorSalesDiff = Color.FromHex("52D663");
                }
                else if (Trend < -0.5)
                {
                    BackgroundColorSalesDiff = AppColor.P07;
                }
                else
                {
                    BackgroundColorSalesDiff = AppColor.S200;
                }
            }
            else
            {
                SalesDiff = "";
                BackgroundColorSalesDiff = AppColor.S000;
            }
            TextColorSalesDiff = AppColor.S000;
        }

        /// <summary>
        /// Orders by the first display line, then by the second. The difference of the hash codes
        /// decides ties. Both lines are non-null after the constructor.
        /// </summary>
        public int CompareTo(CompanyStoresViewModel other)
        {
            var rslt = siteStreet.CompareTo(other.siteStreet);
            if (rslt == 0)
            {
                rslt = siteTown.CompareTo(other.siteTown);
                if (rslt == 0)
                {
                    rslt = GetHashCode() - other.GetHashCode();
                }
            }
            return rslt;
        }
    }
}
