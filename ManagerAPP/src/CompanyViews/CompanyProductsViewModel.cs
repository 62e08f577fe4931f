/*
 * Holds one product row of a top/flop list. Update copies a TopFlopPluSaleRecord in and raises
 * change notifications only for values that actually changed, while the getters turn the stored
 * values into display text and icon names. A quantity of -1 marks a placeholder row. For such a
 * row the loading flag is set, the position-change icon is hidden and the getters return fixed
 * dummy text. Percent is the product's sales as a share of the total passed to Update.
 */
using System;
using Xamarin.Forms;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;

namespace ManagerAPP
{
    public class CompanyProductsViewModel : ViewModelBase
    {
        
        /// <summary>
        /// Movement compared with the previous day's position; Unknown hides the change icon.
        /// </summary>
        public enum PositionChange
        {
            Up = 0,
            Down = 1,
            Equal = 2,
            Unknown = 3
        }

        public double BusySize
        {
            // Xamarin's OnPlatform takes the iOS, Android and Windows Phone values in that order.
            get { return Device.OnPlatform<double>(22, 10, 20); }
        }


        public string Id { get; set; }
        public int pos { get; private set; }
        private double sales = 0;       // umsatz 
        public DateTime date { get; private set; }
        private double quantity = 0;
        private double percent = 0;
        private string name = "";
        private PositionChange prevPosition = PositionChange.Unknown;

        public bool IsLoading { get; private set; }

        /// <summary>
        /// Holds 1 or 0 rather than a bool; kept in step with PreviousPosition.
        /// </summary>
        public double ChangeImageVisible { get; set; }

        public PositionChange PreviousPosition
        {
            get { return prevPosition; }
            set
            {
                // While the row is a placeholder, any requested movement is replaced with Unknown.
                if (quantity == -1)
                {
                    value = PositionChange.Unknown;
                }
                if (prevPosition != value)
                {
                    prevPosition = value;
                    // ChangeImage is announced only for a known movement; for Unknown the icon is
                    // hidden instead.
                    if (prevPosition != PositionChange.Unknown)
                    {
                        RaisePropertyChanged("ChangeImage");
                    }
                    if (ChangeImageVisible != (value != PositionChange.Unknown ? 1 : 0))
                    {
                        ChangeImageVisible = (value != PositionChange.Unknown ? 1 : 0);
                        RaisePropertyChanged("ChangeImageVisible");
                    }
                }
            }
        }

        /// <summary>
        /// Erzeugt CompanyProductsViewModel für Platzhalter (während Laden der Daten)
        /// </summary>
        public CompanyProductsViewModel() { }

        /// <summary>
        /// Legt UI Models mit den Produktdaten an.
        /// </summary>
        /// <param name="record">Artikel-Datensatz</param>
        /// <param name="total">Gesamtumsatz des Marktes</param>
        /// <param name="prevpos">Position des Vortages</param>
        public CompanyProductsViewModel(TopFlopPluSaleRecord record, double total, CompanyProductsViewModel.PositionChange prevpos)
        {
            Update(record, total, prevpos);
        }

        /// <summary>
        /// Aktualisiert die Artikeldaten
        /// </summary>
        /// <param name="record">Datensatz</param>
        /// <param name="total">Gesamtumsatz des Marktes</param>
        /// <param name="prevpos">Position des Vortages</param>
        public void Update(TopFlopPluSaleRecord record, double total, CompanyProductsViewModel.PositionChange prevpos)
        {
            Id = record.pluno;
            date = record.date;
            bool init = false;
            // Leaving the -1 state sets init, which forces Sales and Percent notifications even
            // when their values are equal, so views replace the placeholder text.
            if (quantity != record.quantity)
            {
                if (quantity == -1) init = true;
                quantity = record.quantity;
                RaisePropertyChanged("Quantity");
                if (quantity == -1)
                {
                    PreviousPosition = PositionChange.Unknown;
                    SetIsLoading(true);
                }
                else
                {
                    SetIsLoading(false);
                }
            }
            if (pos != record.pos)
            {
                pos = record.pos;
                RaisePropertyChanged("Position");
            }
            if (sales != record.sales || init)
            {
                sales = record.sales;
                RaisePropertyChanged("Sales");
            }
            // Share in percent, or 0 when total is zero or negative; for example, 250 of 10000
            // gives 2.5.
            double newpercent = (total <= 0 ? 0 : record.sales / total) * 100;
            if (percent != newpercent || init)
            {
                percent = newpercent;
                RaisePropertyChanged("Percent");
            }
            Name = record.pluname;
            // Set last, so quantity is already current when the setter checks for -1.
            PreviousPosition = prevpos;
        }

        /// <summary>
        /// Refresh der Anzeigewerte
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged("Sales");
        }

        private void SetIsLoading(bool value)
        {
            if (IsLoading != value)
            {
                IsLoading = value;
                RaisePropertyChanged("IsLoading");
                // When loading ends, ChangeImageVisible is announced again so the icon can
                // reappear with the real data.
                if (!value)
                {
                    RaisePropertyChanged("ChangeImageVisible");
                }
            }
        }

        public string ChangeImage
        {
            get
            {
                switch (prevPosition)
                {
                    case PositionChange.Up:
                        // Positions of 1000 or more use the trend icons instead of the position
                        // arrows, and spos shows no number for them.
                        return pos < 1000 ? "icon_pos_up.png" : "icon_mb_trend_up.png";
                    case PositionChange.Down:
                        return pos < 1000 ? "icon_pos_down.png" : "icon_mb_trend_down.png";
                    default:
                        return pos < 1000 ? "icon_pos_equal.png" : "icon_mb_trend_side.png";
                }
            }

        }
        public int Position { get { return Math.Abs(pos); } }
        public string spos
        {
            get { return pos < 1000 ? pos.ToString() : ""; }
        }

        public string Sales
        {
            // Placeholder rows (negative quantity) show fixed values instead of data: 9999 here,
            // and "1000" and "9,9%" below.
            get { return Localize.formatCurrency(quantity < 0 ? 9999 : sales, true, 1, 1); }
        }
        public double SalesAsDouble
        {
            get { return sales; }
        }
        public string Quantity
        {
            get { return quantity < 0 ? "1000" : ((int)quantity).ToString(); }
        }
        public int QuantityAsInt
        {
            get { return (int)quantity; }
        }
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                SetProperty(ref name, value);
            }
        }
        public string Percent
        {
            get
            {
                if (quantity < 0)
                {
                    return "9,9%";
                }
                // Shares of 100 or more are capped to "100%"; all others show one decimal.
                if (percent >= 100)
                {
                    return "100%";
                }
                
                return string.Format("{0:F1}%", percent);
            }
        }
        public double PercentAsDouble { get { return percent; } }
        public string CurrencySymbol
        {
            get { return "€"; }
        }
        public string QuantitySymbol
        {
            get { return "M"; }
        }
    }

}
