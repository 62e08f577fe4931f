using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ManagerAPP
{
	public partial class CompanyProductsGraphView : ContentView, ITile, IPageLifecycle, IPageRemoved
	{
		private Action flipPageAction;
		private App app = Xamarin.Forms.Application.Current as App;
		private bool initialized;
		CompanyProductsGraphViewModel[] models = new CompanyProductsGraphViewModel[2];

		public CompanyProductsGraphView (Action flipPage)
		{
			InitializeComponent ();
		
			flipPageAction = flipPage;
		}


		/// <summary>
		/// Toggles between models[0] (today) and models[1] (top/flop). From today it switches only
		/// when models[1] exists. From models[1] it always returns to models[0]. Does nothing once
		/// TileDetached has cleared models.
		/// </summary>
		public void FlipPage()
		{
			if (models != null)
			{
				// determine the next model by comparing the old one
				bool isTodayMode = BindingContext == models[0];

				// if today mode is visible, we want to check if the page has changed to topflop
				if (!isTodayMode || models[1] != null)
				{
					BindingContext = models[isTodayMode ? 1 : 0];

					// Bar heights are set on the column views rather than bound, so they must be
					// recomputed whenever the context switches.
					UpdateColumns(models[isTodayMode ? 1 : 0]);
				}
			}
		}

		public void TileAttached(BasePage page)
		{
			models[0] = new CompanyProductsGraphViewModel(false);
			models[0].FlipPageCommand = new Command(flipPageAction);

			BindingContext = models[0];
			SalesGrid.SizeChanged += SalesGrid_SizeChanged;
		}

		public void UpdateModel(SumSale sales, IEnumerable<TopFlopPluSaleRecord> topFlopPlus, DateTime date)
		{
			CompanyProductsGraphViewModel model = null;

			// Today's data always goes to models[0]. Another date with no records drops models[1]
			// and hides the flip button; model stays null, so no columns are redrawn.
			if (date == app.AppSettings.GastroToday)
			{
				model = models[0];
			}
			else if (topFlopPlus == null || topFlopPlus.Count() == 0)
			{
				models[1] = null;
				models[0].IsFlipPageVisible = false;
			}
			else
			{
				if (models[1] == null)
				{
					// Created once and reused, so later updates keep the same flip command.
					models[1] = new CompanyProductsGraphViewModel(true);
					models[1].FlipPageCommand = new Command(flipPageAction);
				}

				models[0].IsFlipPageVisible = true;
				models[1].IsFlipPageVisible = true;
				model = models[1];
			}

			if (model != null)
			{
				model.UpdateModel(sales, topFlopPlus);

				UpdateColumns(model);
			}
		}

		private void UpdateColumns(CompanyProductsGraphViewModel vm)
		{
			// Every bar is scaled against topFive[0], so the first entry counts as the maximum.
			// For example, values 200, 100 and 50 give heights 1, 0.5 and 0.25.
			UpdateTop5Column(Top1Column, vm.topFive[0], vm.topFive[0]);
			UpdateTop5Column(Top2Column, vm.topFive[1], vm.topFive[0]);
			UpdateTop5Column(Top3Column, vm.topFive[2], vm.topFive[0]);
			UpdateTop5Column(Top4Column, vm.topFive[3], vm.topFive[0]);
			UpdateTop5Column(Top5Column, vm.topFive[4], vm.topFive[0]);
		}

		private void UpdateTop5Column(View col, double value, double max)
		{
			var layout = AbsoluteLayout.GetLayoutBounds(col);
			// A zero or negative maximum collapses the bar instead of dividing by zero.
			layout.Height = max <= 0 ? 0 : value / max;

			AbsoluteLayout.SetLayoutBounds(col, layout);
		}


		void SalesGrid_SizeChanged(object sender, EventArgs e)
		{
			// A zero size before the first layout pass would produce zero widths.
			if(SalesGrid.Width == 0 || SalesGrid.Height == 0)
			{
				return;
			}

			// TOTAL SALES DESCRIPTION:
			// Layoutwidth = parent grid height

			var bounds = AbsoluteLayout.GetLayoutBounds(TotalSalesDescription);

			bounds.Width = SalesGrid.Height;

			AbsoluteLayout.SetLayoutBounds(TotalSalesDescription, bounds);



			// range labels next to the bar columns
			// Layoutwidth = parent grid height / 3

			bounds = AbsoluteLayout.GetLayoutBounds(OneToFiveLabel);

			bounds.Width = SalesGrid.Height / 3;

			AbsoluteLayout.SetLayoutBounds(OneToFiveLabel, bounds);
			AbsoluteLayout.SetLayoutBounds(SixToTenLabel, bounds);
			AbsoluteLayout.SetLayoutBounds(ElevenToRestLabel, bounds);

			// calculate the width of the grid that the label is in, and remove the margin right
			var x = SalesGrid.Width - SalesGrid.Margin.Right;

			// the translation values that must be applied to the labels so that they are centered to the bar columns
			// are measured according to the center of the label (where the label was the width is the height and vice versa) so
			// we must calculate the offsets so that the labels are centered to the bar column
			var yOffset = bounds.Height / 2 - bounds.Width / 2;

			// Labels stack upward from ElevenToRestLabel, one label width apart. Example: a grid
			// height of 270 gives a width of 90; with a label height of 20, yOffset = 10 - 45 =
			// -35.
			OneToFiveLabel.TranslationX = x + yOffset;
			OneToFiveLabel.TranslationY = -2 * bounds.Width + yOffset;
			OneToFiveLabel.Rotation = -90;

			SixToTenLabel.TranslationX = x + yOffset;
			SixToTenLabel.TranslationY = -1 * bounds.Width + yOffset;
			SixToTenLabel.Rotation = -90;

			ElevenToRestLabel.TranslationX = x + yOffset;
			ElevenToRestLabel.TranslationY = yOffset;
			ElevenToRestLabel.Rotation = -90;
		}

		public void TileDetached(BasePage page)
		{
			BindingContext = null;
			models = null;

			SalesGrid.SizeChanged -= SalesGrid_SizeChanged;

			var mainPage = (FavoritePage)Xamarin.Forms.Application.Current.MainPage;
			mainPage.PagesUpdated -= Favpage_PagesUpdated;
		}

		private void OnSalesClicked(object sender, EventArgs e)
		{

		}

		public void WillShow()
		{
			// On initializing, register for events and pass through event handler to update tile.
			if (!initialized)
			{
				initialized = true;

				var mainPage = Xamarin.Forms.Application.Current.MainPage as FavoritePage;
				if (mainPage != null)
				{
					mainPage.PagesUpdated += Favpage_PagesUpdated;
					// Called directly once so the indicator shows the current page count without
					// waiting for the first event.
					Favpage_PagesUpdated(mainPage, EventArgs.Empty);
				}
			}
		}

		private void Favpage_PagesUpdated(object sender, EventArgs e)
		{
			var favoritePage = sender as FavoritePage;

			pageIndicator.PageCount = favoritePage.Children.Count;
			pageIndicator.SelectedPage = 0;
		}

		public void DidShow()
		{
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
	}
}
