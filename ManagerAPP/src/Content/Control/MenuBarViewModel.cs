/*
 * Holds the state of a page's header bar: a title, an optional info line, a trend indicator, flags
 * for which buttons show, and the commands those buttons run. The constructor sets defaults that
 * show only the trend and the menu button, and it wires the menu button to the app's side menu.
 * Pages replace the other values and commands through the setters. On iOS beta builds the bar
 * listens for the FullScreen setting so the Padding binding is re-read. Dispose removes that
 * handler.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace ManagerAPP
{
    class MenuBarViewModel : ViewModelBase
    {
        public MenuBarViewModel(string title, string info = " ")
        {
            this.title = title;
            this.info = info;

            trendImage = "icon_mb_trend_side.png";
            trendText = "0%";
            trendTextColor = AppColor.S000;

            hasTrend = true;
            hasMenu = true;

            hasCancel = false;
            hasConfirm = false;
            hasBack = false;

            isOffline = false;

            cmdToggleSideMenu = new Command(ToggleDrawer);
            // The handler is attached only in iOS beta builds; on other builds Padding is not
            // re-announced when FullScreen changes.
            if (AppSettings.BetaVersion && Device.OS == TargetPlatform.iOS)
            {
                ((App)Application.Current).AppSettings.PropertyChanged += AppSettings_PropertyChanged;
            }
        }

        void AppSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FullScreen")
            {
                RaisePropertyChanged("Padding");
            }
        }

        /// <summary>
        /// Delegates to the app's SideMenu, which keeps the open or closed state itself.
        /// </summary>
        private void ToggleDrawer()
        {
            var app = Application.Current as App;

            var side = app.SideMenu;

            side.ToggleDrawer();
        }

        private string title;
        private string info;

        public string Title
        {
            set
            {
                SetProperty(ref title, value);
            }
            get
            {
                return title;
            }
        }
        
        public virtual Color BackgroundColor
        {
            get
            { 
                 return AppColor.TINT;
            }
        }

        public string Info
        {
            set
            {
                // Visibility is compared before SetProperty overwrites info, so InfoIsVisible is
                // announced only when the text switches between blank and non-blank.
                bool visibilityChanged = !(string.IsNullOrWhiteSpace(info) == string.IsNullOrWhiteSpace(value));
                SetProperty(ref info, value);
                if(visibilityChanged)
                {
                    RaisePropertyChanged("InfoIsVisible");
                }
            }
            get
            {
                // Null or blank info comes back as an empty string.
                return string.IsNullOrWhiteSpace(info) ? "" : info;
            }
        }

        public bool InfoIsVisible
        {
            get { return !string.IsNullOrWhiteSpace(info); }
        }

        private string trendText;
        public string TrendText
        {
            set
            {
                SetProperty(ref trendText, value);
            }
            get
            {
                return trendText;
            }
        }

        private Color trendTextColor;
        public Color TrendTextColor
        {
            set
            {
                SetProperty(ref trendTextColor, value);
            }
            get
            {
                return trendTextColor;
            }
        }
        private string trendImage;
        public string TrendImage
        {
            set
            {
                SetProperty(ref trendImage, value);
            }
            get
            {
                return trendImage;
            }
        }

        #region Menu options
        private bool hasTrend;

        public bool HasTrend
        {
            set
            {
                // The explicit check keeps TrendOpacity from being announced when the value does
                // not change.
                if (value != hasTrend)
                {
                    SetProperty(ref hasTrend, value);
                    RaisePropertyChanged("TrendOpacity");
                }
            }
            get 
            { 
                return hasTrend; 
            }
        }

        public double TrendOpacity
        {
            // Returns 1 or 0, for binding to an opacity.
            get { return hasTrend ? 1 : 0; }
        }

        private bool hasMenu;
        private bool hasCancel;
        private bool hasConfirm;
        private bool hasBack;
        private bool isOffline;

        public bool HasMenu
        {
            set
            {
                SetProperty(ref hasMenu, value);
            }
            get
            {
                return hasMenu;
            }
        }

        public bool HasCancel
        {
            set
            {
                SetProperty(ref hasCancel, value);
            }
            get
            {
                return hasCancel;
            }
        }

        public bool HasConfirm
        {
            set
            {
                SetProperty(ref hasConfirm, value);
            }
            get
            {
                return hasConfirm;
            }
        }

        public bool HasBack
        {
            set
            {
                SetProperty(ref hasBack, value);
            }
            get
            {
                return hasBack;
            }
        }

        public bool IsOffline
        {
            set
            {
                SetProperty(ref isOffline, value);
            }
            get
            {
                return isOffline;
            }
        }



        #endregion

        #region Commands
        /// <summary>
        /// Only cmdToggleSideMenu gets a value in the constructor; the others stay null until a
        /// page assigns them.
        /// </summary>
        private Command cmdToggleSideMenu;
        private Command cmdCancel;
        private Command cmdSaveAndUpdate;
        private Command cmdBackPressed;
        private Command cmdShowOfflineHint;


        public Command ToggleSideMenu
        {
            set
            {
                SetProperty(ref cmdToggleSideMenu, value);
            }
            get
            {
                return cmdToggleSideMenu;
            }
        }

        public Command CancelUpdate
        {
            set
            {
                SetProperty(ref cmdCancel, value);
            }
            get
            {
                return cmdCancel;
            }
        }

        public Command SaveAndUpdate
        {
            set
            {
                SetProperty(ref cmdSaveAndUpdate, value);
            }
            get
            {
                return cmdSaveAndUpdate;
            }
        }

        public Command BackPressed
        {
            set
            {
                SetProperty(ref cmdBackPressed, value);
            }
            get
            {
                return cmdBackPressed;
            }
        }

        public Command ShowOfflineHint
        {
            set
            {
                SetProperty(ref cmdShowOfflineHint, value);
            }
            get
            {
                return cmdShowOfflineHint;
            }
        }
        #endregion

        /// <summary>
        /// Android, and full-screen mode, get 15 on the left and right and 5 on the top and bottom.
        /// Otherwise the top is 35 on iPhone X and 20 on other devices.
        /// </summary>
        public Thickness Padding
        {
            get
            {
                var app = Application.Current as App;
                if (Device.OS == TargetPlatform.Android || app.AppSettings.FullScreen)
                {
                    return new Thickness(15, 5);
                }
                else if (AppDefines.IS_IPHONE_X)
                {
                    return new Thickness(15, 35, 15, 5);
                }
                return new Thickness(15, 20, 15, 5);
            }
        }

        /// <summary>
        /// Removes the FullScreen handler; call it when the bar is discarded so AppSettings no
        /// longer holds a reference to this instance.
        /// </summary>
        public virtual void Dispose()
        {
            var app = Application.Current as App;
            app.AppSettings.PropertyChanged -= AppSettings_PropertyChanged;
        }
    }
}
