/*
 * Drives a sales tile that shows either today's or yesterday's company day sales by swapping its
 * BindingContext between two view models. TileAttached builds both models, subscribes to three
 * data messages and fills today's figures; TileDetached removes those subscriptions. Each tap
 * handler first passes CheckSalesClicked, then runs a press animation and only after it ends
 * stores the site and date in the app settings and opens a detail page. Size-change handlers
 * rotate the two description labels and compute one shared font size, which every refresh pushes
 * into both view models.
 */
using ManagerAPP.Messages;
using ManagerAPP.Prognoses;
using System;

using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using System.Linq;
using Xamarin.Forms;
using Rectangle = Xamarin.Forms.Rectangle;
using Uniforms.Misc;

namespace ManagerAPP
{
	public partial class DaySalesCompleteView : ContentView, ITile, IPageLifecycle, IPageRemoved
	{
		App app;

		/// <summary>
		/// Which day is on screen is decided by reference comparison of BindingContext with these
		/// two fields, so replacing a field while it is bound changes what that comparison reports.
		/// </summary>
		CompanyDaySalesCompleteViewModel todayViewModel;
		CompanyDaySalesCompleteViewModel yesterdayViewModel;

		/// <summary>
		/// Set while a press animation runs so further taps are rejected; cleared when the
		/// animation finishes and again in WillShow.
		/// </summary>
		bool tapAnimationRunning = false;

		/// <summary>
		/// Tile width used for the last font measurement; 0 means no measurement has been made yet.
		/// </summary>
		double lastCalcFontSizeWidth = 0;
		/// <summary>
		/// Stays 0 until CalculateFontSize measures, which is why DidShow only applies values above
		/// 0.
		/// </summary>
		double fontSize;

		/// <summary>
		/// Makes WillShow subscribe to the parent page's PagesUpdated event only once.
		/// </summary>
		bool initialized = false;

		public Command FlipPageCommand { get; set; }

		public DaySalesCompleteView()
		{
			app = (App) Xamarin.Forms.Application.Current;

			InitializeComponent();
			TotalSales.SizeChanged += CorrectTotalSalesDescription;
			CompareSales.SizeChanged += CorrectCompareSalesDescription;
			boxCurrentSales.SizeChanged += CalculateFontSize;
		}

		/// <summary>
		/// The date depends on the bound model and the flag: today gives GastroToday or
		/// GastroToday-7, yesterday gives GastroToday-1 or GastroToday-8, so the comparison is
		/// always the same weekday one week earlier.
		/// </summary>
		private async void ShowSecondLevelControlPage(SecondLevelControlPage.PageType page, bool sevenDaysAgo = false)
		{
			var settings = ((App)Xamarin.Forms.Application.Current).AppSettings;

			var askedSite = ((App)Xamarin.Forms.Application.Current).dataProvider.GetCompanyStore();
			if (askedSite == null)
				return;

			settings.SelectedSite = askedSite.sitetoken;
			var selectedDate = new DateTime();
			if (BindingContext == todayViewModel)
				selectedDate = sevenDaysAgo ? settings.GastroToday.AddDays(-7) : settings.GastroToday;
			else
				selectedDate = sevenDaysAgo ? settings.GastroToday.AddDays(-8) : settings.GastroToday.AddDays(-1);
			settings.SetSelectedDateRange(Localize.formatApiDate(selectedDate), ReviewPeriod.DAY);
			await app.PushPageModalAsync(new SecondLevelControlPage(page), true);
		}

		void OnSalesClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			// Navigation is passed as the finish callback, so the page opens only after the full
			// darken-and-restore animation.
			AnimateButtonPress((View)sender, () => { ShowSecondLevelControlPage(SecondLevelControlPage.PageType.Sales); });
		}

		/// <summary>
		/// Checks run in order: animation in progress, a Licence value below 2, a NoLicence or
		/// ServerNoData connectivity state, then no company store; any of them blocks the tap.
		/// </summary>
		bool CheckSalesClicked()
		{
			if (tapAnimationRunning)
				return false;
			if ((int)((App)Xamarin.Forms.Application.Current).AppSettings.Licence < 2)
				return false;
			if (((App)Xamarin.Forms.Application.Current).ServerConnectivity == ServerConnectivity.NoLicence ||
				((App)Xamarin.Forms.Application.Current).ServerConnectivity == ServerConnectivity.ServerNoData)
				return false;
			if (((App)Xamarin.Forms.Application.Current).dataProvider.GetCompanyStore() == null)
				return false;
			return true;
		}

		/// <summary>
		/// When no label is given, one is looked up: a ContentView is unwrapped to its Content, a
		/// StackLayout with at least two children yields its second child, and that child is used
		/// if it is a Label.
		/// </summary>
		void AnimateButtonPress(View v, Action finished, Label l = null, Label l2 = null)
		{
			// Captured once so every frame is computed from the starting value instead of
			// compounding on the already darkened colour.
			double luminosity = v.BackgroundColor.Luminosity;
			if (l == null)
			{
				View child = v;
				if (child is ContentView)
					child = ((ContentView)v).Content;
				if (child is StackLayout && ((StackLayout)child).Children.Count >= 2)
					child = ((StackLayout)child).Children.ElementAt(1);
				if (child is Label)
					l = (Label)child;
			}

			double luminosityLabel = 0;

			if (l != null)
				luminosityLabel = l.TextColor.Luminosity;

			tapAnimationRunning = true;
			// Darkens by up to 30% over 200 ms at 16 ms frames; a luminosity of 0.5 falls to 0.35
			// at the end, and l2 copies l's colour on each frame.
			v.Animate("colorchange", now =>
			{
				v.BackgroundColor = v.BackgroundColor.WithLuminosity(luminosity - luminosity * 0.3 * now);
				if (l != null)
				{
					l.TextColor = l.TextColor.WithLuminosity(luminosityLabel - luminosityLabel * 0.3 * now);
					if (l2 != null)
						l2.TextColor = l.TextColor;
				}
			}, 16, 200, null, (f, t) => {
				// The 100 ms second phase runs the factor back from 0.3 to 0, restoring the
				// captured luminosity before clearing the flag and calling finished.
				v.Animate("colorchange", now =>
				{
					v.BackgroundColor = v.BackgroundColor.WithLuminosity(luminosity - luminosity * 0.3 * (1 - now));
					if (l != null)
					{
						l.TextColor = l.TextColor.WithLuminosity(luminosityLabel - luminosityLabel * 0.3 * (1 - now));
						if (l2 != null)
							l2.TextColor = l.TextColor;
					}
				}, 16, 100, null, (ff, tf) => { tapAnimationRunning = false; finished(); });
			});
		}

		/// <summary>
		/// Unlike the other handlers, site and date are written before the animation, and the date
		/// is always GastroToday even while yesterday is shown.
		/// </summary>
		void OnPredictionClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			var settings = ((App)Xamarin.Forms.Application.Current).AppSettings;

			var askedSite = ((App)Xamarin.Forms.Application.Current).dataProvider.GetCompanyStore();
			if (askedSite == null)
				return;

			settings.SelectedSite = askedSite.sitetoken;
			settings.SetSelectedDateRange(Localize.formatApiDate(settings.GastroToday), ReviewPeriod.DAY);
			AnimateButtonPress((View)sender, async () => { await app.PushPageModalAsync(new PrognosesPage(), true); });
		}

		void OnCompareSalesClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			// The CompareSales content is animated instead of the sender, so the darkening applies
			// to the inner view.
			AnimateButtonPress(CompareSales.Content, () => { ShowSecondLevelControlPage(SecondLevelControlPage.PageType.Sales, true); });
		}

		void OnTotalSalesClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			// Both labels are passed so the total text and the amount dim together; l2 copies l's
			// colour on each frame.
			AnimateButtonPress(TotalSales, () => { ShowSecondLevelControlPage(SecondLevelControlPage.PageType.Sales); }, labelTotalText, labelTotalSales);
		}
		void OnOpenInvoicesClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			// Always reads today's open sales, even while yesterday's model is bound.
			if (todayViewModel.openSales <= 0)
				return;

			var site = app.dataProvider.GetCompanyStore();
			if (site == null)
				return;
			AnimateButtonPress(sender as View, async () =>
			{
				app.AppSettings.SelectedSite = site.sitetoken;
				// A store whose sitetoken equals "__company__" opens the company variant of the
				// open-invoices page.
				if (site.sitetoken == "__company__")
					await app.PushPageModalAsync(new CompanyOpenInvoicesPage(), true);
				else
					await app.PushPageModalAsync(new OpenInvoicesPage(), true);
			});
		}

		void OnInvoicesClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			AnimateButtonPress((View)sender, () => { ShowSecondLevelControlPage(SecondLevelControlPage.PageType.Invoices); });
		}

		void OnAverageInvoicesClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			AnimateButtonPress((View)sender, () => { ShowSecondLevelControlPage(SecondLevelControlPage.PageType.AverageInvoices); });
		}

		void OnAverageOperatorClicked(object sender, EventArgs e)
		{
			if (!CheckSalesClicked())
				return;
			AnimateButtonPress((View)sender, () => { ShowSecondLevelControlPage(SecondLevelControlPage.PageType.AverageOperator); });
		}

		/// <summary>
		/// The models are recreated on each attach and the tile starts on today. Message callbacks
		/// are moved to the main thread because they change bound UI state.
		/// </summary>
		public void TileAttached(BasePage page)
		{
			this.todayViewModel = new CompanyDaySalesCompleteViewModel(true);
			this.yesterdayViewModel = new CompanyDaySalesCompleteViewModel(false);
			BindingContext = this.todayViewModel;
			MessagingCenter.Subscribe<DataAvailableMessage>(this, "projections", (sender) =>
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					UpdateData();
				});
			});
			MessagingCenter.Subscribe<DataAvailableMessage>(this, "yesterdaysales", (sender) =>
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					// The yesterdaysales message carries its availability flag in data as a bool.
					UpdateYesterdaySales((bool)sender.data);
				});
			});
			MessagingCenter.Subscribe<DataAvailableMessage>(this, "opensales", (sender) =>
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					UpdateOpenSales();
				});
			});
			UpdateData();
		}

		public void ToggleDate()
		{
			var isToday = BindingContext == todayViewModel;
			BindingContext = isToday ? this.yesterdayViewModel : this.todayViewModel;
		}

		/// <summary>
		/// A missing company store forces the unavailable path. When unavailable, a bound yesterday
		/// model is first toggled back to today, then replaced by an empty one, and flipping is
		/// hidden on both models.
		/// </summary>
		void UpdateYesterdaySales(bool available)
		{
			var site = app.dataProvider.GetCompanyStore();
			if (site == null)
				available = false;
			if (available)
			{
				this.yesterdayViewModel.FontSize = fontSize;
				var yesterday = app.AppSettings.GastroNow.AddDays(-1);
				var sale = app.dataProvider.GetSumSale(site.sitetoken, Localize.formatApiDate(yesterday));
				// Compares yesterday with the same weekday a week before, GastroNow minus 8 days;
				// open sales are passed as null because only today has them.
				var sevenDaysPrior = app.dataProvider.GetSumSale(site.sitetoken, Localize.formatApiDate(yesterday.AddDays(-7)));
				yesterdayViewModel.FlipPageCommand = FlipPageCommand;
				yesterdayViewModel.update(sale, sevenDaysPrior, null);
				todayViewModel.FlipPageCommand = FlipPageCommand;
			}
			else
			{
				if (BindingContext == yesterdayViewModel)
					ToggleDate();
				this.yesterdayViewModel = new CompanyDaySalesCompleteViewModel(false);
			}

			this.yesterdayViewModel.IsFlipPageVisible = available;
			this.todayViewModel.IsFlipPageVisible = available;
		}

		/// <summary>
		/// Undoes the three subscriptions from TileAttached and the PagesUpdated handler added in
		/// WillShow.
		/// </summary>
		public void TileDetached(BasePage page)
		{
			MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "projections");
			MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "yesterdaysales");
			MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "opensales");

			var parentPage = app.MainPage as FavoritePage;

			if (parentPage != null)
				parentPage.PagesUpdated -= FavoritePage_PagesUpdated;
		}

		/// <summary>
		/// With no company store both models are replaced by empty ones and today is rebound;
		/// otherwise only today's model is updated in place with today's sum, the sum seven days
		/// earlier and the open sale.
		/// </summary>
		void UpdateData()
		{
			var site = app.dataProvider.GetCompanyStore();
			if (site == null)
			{
				this.todayViewModel = new CompanyDaySalesCompleteViewModel(true);
				this.yesterdayViewModel = new CompanyDaySalesCompleteViewModel(false);
				this.todayViewModel.FontSize = fontSize;
				BindingContext = this.todayViewModel;
			}
			else
			{
				var today = app.AppSettings.GastroNow;
				var sale = app.dataProvider.GetSumSale(site.sitetoken, Localize.formatApiDate(today));
				var lastWeekAB = app.dataProvider.GetSumSale(site.sitetoken, Localize.formatApiDate(today.AddDays(-7)));
				var openSale = app.dataProvider.GetOpenSale(site.sitetoken);

				this.todayViewModel.FlipPageCommand = FlipPageCommand;
				this.todayViewModel.update(sale, lastWeekAB, openSale);
			}
		}

		void UpdateOpenSales()
		{
			var site = app.dataProvider.GetCompanyStore();
			if (site != null)
			{
				var openSale = app.dataProvider.GetOpenSale(site.sitetoken);
				// A null open sale counts as 0, so a full reload happens only when the amount
				// differs from the one the model shows.
				var saleOpensales = openSale == null ? 0 : openSale.sales;
				if (this.todayViewModel.openSales != saleOpensales)
					UpdateData();
			}
		}

		/// <summary>
		/// Transforms are cleared before setting bounds because each size change reapplies them. On
		/// iOS rot90 comes from the TranslationX read before the reset; elsewhere it is always
		/// true.
		/// </summary>
		void CorrectTotalSalesDescription(object sender, EventArgs e)
		{
			// undo layout correction for recalculation
			bool rot90 = true;
			if (Device.OS == TargetPlatform.iOS)
				rot90 = TotalSalesDescription.TranslationX == 1;
			TotalSalesDescription.AnchorX = 0;
			TotalSalesDescription.AnchorY = 0;
			TotalSalesDescription.Rotation = 0;
			TotalSalesDescription.TranslationY = 0;
			TotalSalesDescription.TranslationX = 0;

			// Width and height are swapped: for a tile 100 wide and 40 high the label gets 40×100,
			// and the -90° turn about its top-left corner lays it out 100×40 above its origin.
			AbsoluteLayout.SetLayoutBounds(TotalSalesDescription, new Rectangle(rot90 ? 0 : TotalSales.Height / 2.0, rot90 ? 0 : TotalSales.Width / 2.0, TotalSales.Height, TotalSales.Width));
			// Shifts the turned label down by the tile height plus the parent's top margin; in the
			// 100×40 example that is 40 plus the margin.
			TotalSalesDescription.TranslationY = TotalSales.Height + ((View)TotalSales.Parent).Margin.Top;
			TotalSalesDescription.Rotation = -90;
		}

		/// <summary>
		/// Skipped until the tile has real dimensions. The label's width is set to the tile height,
		/// so for a height of 80 and a label height of 20, TranslationY becomes 20 - 40 - 10 = -30.
		/// </summary>
		public void CorrectCompareSalesDescription(object sender, EventArgs e)
		{
			if (CompareSales.Width == 0 || CompareSales.Height == 0)
				return;
			var b = AbsoluteLayout.GetLayoutBounds(CompareSalesDescription);
			b.Width = CompareSales.Height;
			CompareSalesDescription.TranslationY = b.Height - b.Width / 2.0 - b.Height / 2.0;
			CompareSalesDescription.TranslationX = CompareSales.Width + CompareSales.Bounds.X - b.Width / 2.0 - b.Height / 2.0;
			CompareSalesDescription.Rotation = -90;
			AbsoluteLayout.SetLayoutBounds(CompareSalesDescription, b);
		}

        public void CalculateFontSize(object sender, EventArgs e)
        {
			// Because && binds tighter than ||, the cached size is reused when the width is
			// unchanged or when yesterday is bound, whatever the width.
			if (lastCalcFontSizeWidth != 0 && lastCalcFontSizeWidth == boxCurrentSales.Bounds.Width || BindingContext == yesterdayViewModel)
			{
				Logger.D("UI", $"CompanyDaySalesCompleteView font size base: {fontSize}");
				todayViewModel.FontSize = fontSize;
				yesterdayViewModel.FontSize = fontSize;
				CompareSalesDescription.IsVisible = true;
				return;
			}
			// Measures a wide sample currency amount without wrapping to find the largest size
			// that fits the box width.
			measureLabel.Text = Localize.formatCurrency(9999999.0, true, -1, 1, true);
			measureLabel.LineBreakMode = LineBreakMode.NoWrap;
			fontSize = 12;
			// Sizes run from 13 upward. The first size that is too wide steps back by one, so a
			// box that fits 15 but not 16 gives 15. If every size fits, the loop ends at 18.
			while (fontSize <= 17)
			{
				measureLabel.FontSize = ++fontSize;
				var sizeRequest = measureLabel.Measure(Double.PositiveInfinity, Double.PositiveInfinity, MeasureFlags.IncludeMargins);
				if (sizeRequest.Request.Width > boxCurrentSales.Bounds.Width)
				{
					--fontSize;
					break;
				}
			}
			// Narrow screens cap the result: widths up to 370 allow at most 17, widths up to 330
			// at most 16.
			if (fontSize > 17)
			{
				if (ScreenUtils.ScreenSize.Width <= 370.0)
				{
					fontSize = 17;
				}
			}
			if (fontSize > 16)
			{
				if (ScreenUtils.ScreenSize.Width <= 330.0)
				{
					fontSize = 16;
				}
			}
			lastCalcFontSizeWidth = boxCurrentSales.Bounds.Width;
			measureLabel.Text = "";
			Logger.D("UI", $"CompanyDaySalesCompleteView: new font size base is {fontSize}");
			todayViewModel.FontSize = fontSize;
			yesterdayViewModel.FontSize = fontSize;
        }

		/// <summary>
		/// Subscribes once and syncs the indicator immediately; the animation flag is cleared on
		/// every show so an animation cut short by navigation cannot leave taps blocked.
		/// </summary>
		public void WillShow()
		{
			if (!initialized)
			{
				initialized = true;
				var parentPage = App.Current.MainPage as FavoritePage;

				if (parentPage != null)
				{
					parentPage.PagesUpdated += FavoritePage_PagesUpdated;
					FavoritePage_PagesUpdated(parentPage, EventArgs.Empty);
				}
			}
			tapAnimationRunning = false;
		}

		/// <summary>
		/// The indicator appears only with more than one page; the selected dot is 0 when this
		/// tile's page is first, otherwise 1.
		/// </summary>
		private void FavoritePage_PagesUpdated(object sender, EventArgs e)
		{
			var page = sender as FavoritePage;
			if (page == null)
				return;
            IsPageIndicatorVisible = page.Children.Count > 1;
            pageIndicator.PageCount = page.Children.Count;
            if (page.Children.FirstOrDefault() is CompanyDaySalesPage)
                pageIndicator.SelectedPage = 0;
            else
                pageIndicator.SelectedPage = 1;
		}

		/// <summary>
		/// Reapplies the measured size after showing, since the view models may have been recreated
		/// since the last measurement.
		/// </summary>
		public void DidShow()
		{
			if (fontSize > 0)
			{
				todayViewModel.FontSize = fontSize;
				yesterdayViewModel.FontSize = fontSize;
			}
		}

		public void WillHide()
		{
		}

		public void DidHide()
		{
		}

		public void DidRemove()
		{
		}

		/// <summary>
		/// Reads and writes the page indicator's visibility directly; the value is not stored
		/// separately.
		/// </summary>
		public bool IsPageIndicatorVisible 
		{
			get { 
				return pageIndicator.IsVisible;
			} 
			set { pageIndicator.IsVisible = value; }
		}
	}
}
