/*
 * Draws an hourly column chart of a company store's sales for the current or previous business day
 * beside the same weekday one week earlier, and overlays an average line plus labelled minimum,
 * maximum and average markers. The constructor builds every series once and binds it to a list
 * property. updateSeries then reads sales from the data provider, finds the extremes and the
 * average, builds fresh lists and swaps them into the series on the main thread. Refreshes come
 * from construction, ToggleDate and "globalsales" messages. Background-task events and theme
 * changes only toggle the loading overlay or recolour the series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfChart.XForms;

using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;

namespace ManagerAPP
{
    public partial class DaySalesChartView : ContentView
    {
        App app;
        /// <summary>
        /// initChartSeries replaces these lists rather than clearing them, so a series keeps
        /// showing its old list until updateSeries reassigns its ItemsSource.
        /// </summary>
        List<ChartDataPoint> ActualData{ get; set;}
        List<ChartDataPoint> CompareData{ get; set;}
        List<ChartDataPoint> LineData{ get; set;}
        List<ChartDataPoint> AvgData{ get; set;}
        List<ChartDataPoint> MinData{ get; set;}
        List<ChartDataPoint> MaxData{ get; set;}
        List<ChartDataPoint> CMinData{ get; set;}
        List<ChartDataPoint> CMaxData{ get; set;}
        /// <summary>
        /// These are kept as properties because updateSeries and OnThemeChanged address them
        /// directly, while the two column series are reached only by position in Chart.Series.
        /// </summary>
        ChartSeries LineDataChart{ get; set;}
        ChartSeries AvgDataChart { get; set;} 
        ChartSeries MinDataChart { get; set;} 
        ChartSeries MaxDataChart { get; set;} 
        ChartSeries CMinDataChart { get; set;} 
        ChartSeries CMaxDataChart { get; set;} 
        /// <summary>
        /// Chooses which day the "globalsales" handler refreshes. ToggleDate flips it, and the
        /// "yesterdaysales" handler can reset it to true.
        /// </summary>
        bool isToday = true;

        public DaySalesChartView()
        {
            // Must run before the series are created so that every ItemsSource below is bound to
            // an existing list rather than null.
            initChartSeries ();

            InitializeComponent();

			app = (App)App.Current;
			// The chart stays hidden until updateSeries finds at least one hour with sales in
			// either data set.
			Chart.IsVisible = false;

			// The custom palette colours the two column series in the order they are added: actual
			// first, then compare.
			Chart.ColorModel.Palette = ChartColorPalette.Custom;
			Chart.ColorModel.CustomBrushes = new List<Color> ()
			{
				AppColor.P01,
				AppColor.S100
			};
			// Actual must stay at index 0 and compare at index 1, because updateSeries rebinds
			// them through Chart.Series[0] and Chart.Series[1].
			Chart.Series.Add (new ColumnSeries () { 
				ItemsSource = ActualData,
				EnableAnimation = true,
				AnimationDuration = .8
			});
			Chart.Series.Add (new ColumnSeries () { 
				ItemsSource = CompareData, 
				EnableAnimation = true,
				AnimationDuration = .8
			});
			LineDataChart = new LineSeries () { 
				ItemsSource = LineData, 
				Color = AppColor.TINT, 
				StrokeWidth = 3.0,
				EnableAnimation = true,
				AnimationDuration = .8,
                IsVisible = false
			};

            // Zero radii and zero stroke leave the bubble itself undrawn, so only its data-marker
            // label shows. The point is placed at maxIndex + 1, and the negative X offset shifts
            // the label left of that point.
            AvgDataChart = new BubbleSeries() { 
                ItemsSource = AvgData, 
                Color = AppColor.TINT, 
                StrokeWidth = 0,
                MinimumRadius = 0,
                MaximumRadius = 0,
                EnableAnimation = true,
                AnimationDuration = .8,
                IsVisible = false,
                DataMarker = new ChartDataMarker ()
                {
                    LabelStyle = new DataMarkerLabelStyle ()
                    {
                        LabelPosition = DataMarkerLabelPosition.Top,
                        OffsetX = -20.0
                    }
                }
            };
            // Like the other marker series, this holds at most one point, and its label shows that
            // point's Y value.
            MinDataChart = new BubbleSeries() { 
                ItemsSource = MinData, 
                Color = AppColor.P07, 
                StrokeWidth = 0, 
                MinimumRadius = 0,
                MaximumRadius = 0,
                EnableAnimation = true,
                AnimationDuration = .8,
                IsVisible = false,
                DataMarker = new ChartDataMarker ()
                {
                    LabelStyle = new DataMarkerLabelStyle ()
                    {
                        LabelPosition = DataMarkerLabelPosition.Bottom,
                        OffsetX = 15.0
                    },
                    LabelContent = LabelContent.YValue
                }
            };
            MaxDataChart = new BubbleSeries() { 
                ItemsSource = MaxData, 
                Color = AppColor.P01, 
                StrokeWidth = 0, 
                MinimumRadius = 0,
                MaximumRadius = 0,
                EnableAnimation = true,
                AnimationDuration = .8,
                IsVisible = false,
                DataMarker = new ChartDataMarker ()
                {
                    LabelStyle = new DataMarkerLabelStyle ()
                    {
                        LabelPosition = DataMarkerLabelPosition.Bottom,
                        OffsetX = 15.0,
                        OffsetY = 7.0
                    },
                    LabelContent = LabelContent.YValue
                }
            };
            CMinDataChart = new BubbleSeries() { 
                ItemsSource = CMinData, 
                Color = AppColor.S100, 
                StrokeWidth = 0, 
                MinimumRadius = 0,
                MaximumRadius = 0,
                EnableAnimation = true,
                AnimationDuration = .8,
                IsVisible = false,
                DataMarker = new ChartDataMarker ()
                {
                    LabelStyle = new DataMarkerLabelStyle ()
                    {
                        LabelPosition = DataMarkerLabelPosition.Bottom,
                        OffsetX = 15.0
                    },
                    LabelContent = LabelContent.YValue
                }
            };
            CMaxDataChart = new BubbleSeries() { 
                ItemsSource = CMaxData, 
                Color = AppColor.S100, 
                StrokeWidth = 0, 
                MinimumRadius = 0,
                MaximumRadius = 0,
                EnableAnimation = true,
                AnimationDuration = .8,
                IsVisible = false,
                DataMarker = new ChartDataMarker ()
                {
                    LabelStyle = new DataMarkerLabelStyle ()
                    {
                        LabelPosition = DataMarkerLabelPosition.Bottom,
                        OffsetX = 15.0
                    },
                    LabelContent = LabelContent.YValue
                }
            };
				
			// add axis
			Chart.PrimaryAxis = new NumericalAxis () { 
				ShowMajorGridLines = false, 
				Interval = 1, 
				LabelsIntersectAction = AxisLabelsIntersectAction.Rotate45 
			};
			(Chart.PrimaryAxis as NumericalAxis).LabelCreated += new EventHandler<ChartAxisLabelEventArgs> (Xaxis_LabelCreated);

			// The value axis is hidden, but Yaxis_LabelCreated still formats any label it creates
			// as a two-decimal euro amount.
			Chart.SecondaryAxis = new NumericalAxis () { 
                IsVisible = false,
				ShowMajorGridLines = false
			};
			(Chart.SecondaryAxis as NumericalAxis).LabelCreated += new EventHandler<ChartAxisLabelEventArgs> (Yaxis_LabelCreated);

            // These overlays are added after the two column series, so indices 0 and 1 stay fixed
            // for updateSeries.
            Chart.Series.Add(LineDataChart);
            Chart.Series.Add(CMinDataChart);
            Chart.Series.Add(CMaxDataChart);
            Chart.Series.Add(MinDataChart);
            Chart.Series.Add(MaxDataChart);
            Chart.Series.Add(AvgDataChart);

			// These handlers only switch the loading overlay or colours; they never reload data.
			app.dataProvider.BackgroundTask.OnBackgroundTaskActionChanged += OnBackgroundTaskActionChanged;
            app.ThemeManager.ThemeChanged += OnThemeChanged;

            MessagingCenter.Subscribe<Messages.DataAvailableMessage> (this, "globalsales", (sender) => {
                // Only the today view is refreshed when new global sales arrive.
                Device.BeginInvokeOnMainThread(async () => {
                    if (isToday)
                        await updateSeries(true);
                });
            });
            MessagingCenter.Subscribe<Messages.DataAvailableMessage> (this, "yesterdaysales", (sender) => {
                Device.BeginInvokeOnMainThread(() => {
                    // A true payload changes nothing. Any other payload resets the view to today
                    // without reloading the chart.
                    if ((bool)sender.data == true)
                        return;
                    isToday = true;
                });
            });
            // The first load runs off the UI thread; updateSeries posts all chart changes back
            // through Device.BeginInvokeOnMainThread.
            Task.Run( async () => await updateSeries());
        }

		void OnThemeChanged(object sender, EventArgs e)
		{
            // Repeats the constructor's colour assignments so the current AppColor values take
            // effect. Both places must assign the same colours to the same series.
            Chart.ColorModel.CustomBrushes = new List<Color> ()
            {
                AppColor.P01,
                AppColor.S100
            };

            LineDataChart.Color = AppColor.TINT;
            AvgDataChart.Color = AppColor.TINT;
            MinDataChart.Color = AppColor.P07;
            MaxDataChart.Color = AppColor.P01;
            CMinDataChart.Color = AppColor.S100;
            CMaxDataChart.Color = AppColor.S100;

            LoadingText.TextColor = AppColor.S500;
		}

        void OnBackgroundTaskActionChanged(object sender, BackgroundTaskActionChangedEventArgs e)
        {
            switch (e.BackgroundTaskAction) {
                case BackgroundTaskAction.Sleeping: {
                    // With data loaded, the overlay hides when authorised. Otherwise it stays up
                    // unless today's summed sale exists and connectivity is neither ServerNoData
                    // nor NoLicence.
                    if (app.AppSettings.DataLoaded) {
                        // show chart but possibly outdated data
                        if (app.ServerConnectivity == ServerConnectivity.Authorised) {
                            LoadingView.IsVisible = false;
                        } else {
                            LoadingView.IsVisible = true;
                            Site site = app.dataProvider.GetCompanyStore();
                            // Checks whether a stored sum for the current business day exists,
                            // meaning the chart has something to show while offline.
                            if (site != null && app.dataProvider.GetSumSale (site.sitetoken, Localize.formatApiDate(app.AppSettings.GastroToday)) != null) {
                                if (app.ServerConnectivity == ServerConnectivity.ServerNoData || app.ServerConnectivity == ServerConnectivity.NoLicence) {
                                    LoadingText.Text = App.MapServerConnectivityToErrMsg(app.ServerConnectivity);
                                } else {
                                    LoadingView.IsVisible = false;
                                }
                            } else {
                                LoadingText.Text = App.MapServerConnectivityToErrMsg (app.ServerConnectivity);
                            }
                        }
                    } else {
                        LoadingView.IsVisible = true;
                        LoadingText.Text = App.MapServerConnectivityToErrMsg (app.ServerConnectivity);
                    }
                    break;
                }
                case BackgroundTaskAction.LoadingSites: {
                    // The overlay is cleared to an empty text when nothing has been loaded yet, or
                    // when a store exists but has no summed sale for today. With no store and data
                    // loaded, the overlay is left as it is.
                    bool invalidate = !app.AppSettings.DataLoaded;
                    if (!invalidate) {
                        
                        // check if there was any data available
                        Site site = app.dataProvider.GetCompanyStore();
                        if (site != null && app.dataProvider.GetSumSale (site.sitetoken, Localize.formatApiDate(app.AppSettings.GastroToday)) == null)
                            invalidate = true;
                    }
                    if (invalidate) {
                        LoadingView.IsVisible = true;
                        LoadingText.Text = "";
                    }
                    break;
                }
            }
        }

		public async Task ToggleDate()
		{
			// The flag is flipped before loading, so "globalsales" refreshes follow the new
			// choice.
			isToday = !isToday;

			await updateSeries(isToday);
		}

		/// <summary>
		/// today_ selects the business day: true uses GastroNow, false uses the day before. The
		/// comparison day is always seven days before that.
		/// </summary>
		async Task updateSeries (bool today_ = true)
		{
			// readings
			Debug.WriteLine ("DSC: reading data from sqlite. " + app.dataProvider.GetLastReading ());
			Site myCompany = app.dataProvider.GetCompanyStore ();
            DateTime refDate = app.AppSettings.GastroNow.AddDays (today_ ? 0 : -1);
            // DateTime.MinValue means no sync time is known, which makes the average cover the
            // whole visible hour span.
            DateTime lastSync = DateTime.MinValue;

			double[] compareDataSet = null;
			double[] actualDataSet = null;
			if (myCompany != null) {
				// load compare data
				var compareData = await app.dataProvider.GetSalesPerDay (myCompany.sitetoken, Localize.formatApiDate(refDate.AddDays(-7)));
				compareDataSet = getSalesPerHour (compareData);

				// load actual data
				var actualData = await app.dataProvider.GetSalesPerDay (myCompany.sitetoken, Localize.formatApiDate(refDate));
				actualDataSet = getSalesPerHour (actualData);

				// time of the last sync of the running day
				if (DataProvider.CORRECT_TODAY == 0) {
					var sumSale = app.dataProvider.GetSumSale (myCompany.sitetoken, Localize.formatApiDate(refDate));
					if (sumSale != null && today_)
						lastSync = sumSale.lastSync;
				}
			}

			Debug.WriteLine ("DSC: (...) sqlite reading.");

			// compute creation of chart stuff
			int minIndex = -1;
			int finalMinIndex = 0, maxIndex = 0;
			int runningDayMinIndex = 0, runningDayMaxIndex = 0;
			int compareMinIndex = 0, compareMaxIndex = 0;
			double lineValue = 0, runningDaySum = 0;
			// Both arrays are set together, so compareDataSet is non-null whenever actualDataSet
			// is. Hours with sales in either set widen [minIndex, maxIndex]. For example, compare
			// sales at hours 9–12 and actual sales at 10–14 give minIndex 9 and maxIndex 14.
			for (int hour = 0; actualDataSet != null && hour < actualDataSet.Length; hour++) {
				if (compareDataSet [hour] > 0 || actualDataSet [hour] > 0) {
					if(minIndex == -1)
						minIndex = hour;
					maxIndex = hour;
					if (actualDataSet [hour] > 0) {
						// finalMinIndex starts at 0, so it is replaced by the first positive hour
						// when slot 0 is empty. It ends on the smallest positive actual value.
						// compareMinIndex follows the same pattern.
						if (actualDataSet [finalMinIndex] == 0 || actualDataSet [hour] < actualDataSet [finalMinIndex])
							finalMinIndex = hour;
					}
					if (actualDataSet [hour] > actualDataSet [runningDayMaxIndex])
						runningDayMaxIndex = hour;

					// Hours outside the active span hold zero, so this equals the day's total of
					// actual sales.
					runningDaySum += actualDataSet [hour];

					if (compareDataSet [hour] > 0) {
						if (compareDataSet [compareMinIndex] == 0 || compareDataSet [hour] < compareDataSet [compareMinIndex])
							compareMinIndex = hour;
					}
					if (compareDataSet [hour] > compareDataSet [compareMaxIndex])
						compareMaxIndex = hour;
				}
			}

			// work on the chart...
			bool chartIsVisible = false;

			// move old data set to data binding
			initChartSeries ();

			// When neither set has a positive hour, minIndex stays -1, and the chart is hidden
			// with empty lists.
			if (minIndex >= 0 && maxIndex >= minIndex) {
				for (int i = minIndex; i <= maxIndex; i++) {
					// The +0.5 centres each column in its hour slot. Negative amounts are drawn as
					// 0.
					ActualData.Add (new ChartDataPoint (i + 0.5, actualDataSet [i] > 0 ? actualDataSet [i] : 0));
					CompareData.Add (new ChartDataPoint (i + 0.5, compareDataSet [i] > 0 ? compareDataSet [i] : 0));
				}

				// adding the running day sales once, when at least the minimum and maximum value are different
				if (finalMinIndex != runningDayMaxIndex) {
                    // With no usable sync time, the line is the plain hourly mean over the span.
                    // For example, 900 over hours 9–14 gives 900 / 6 = 150.
                    if (lastSync == DateTime.MinValue || lastSync.Hour >= maxIndex) {
                        lineValue = runningDaySum / (maxIndex - minIndex + 1);
                    } else {
                        // This is a per-hour rate over the minutes from the start of minIndex's
                        // hour to the last sync. For example, minIndex 10, a sync at 13:30 and a
                        // sum of 700 give 700 / 210 * 60 = 200.
                        lineValue = Math.Round(runningDaySum / ((lastSync.Hour - minIndex) * 60 + lastSync.Minute) * 60, 2);
                    }
					// The line runs across the full axis range (minIndex - 0.2 to maxIndex + 1.2),
					// matching the axis bounds set below.
					LineData.Add (new ChartDataPoint (minIndex - .2, lineValue));
					LineData.Add (new ChartDataPoint (maxIndex + 1.2, lineValue));
				}
				if (compareDataSet [compareMinIndex] > 0 && compareMinIndex != compareMaxIndex) {
					// The tiny third value is the bubble size; the zero-radius series draws only
					// the label.
					CMinData.Add (new ChartDataPoint (compareMinIndex + 0.5, compareDataSet [compareMinIndex], 0.0000000001));
				}
				if (compareDataSet [compareMaxIndex] > 0) {
					CMaxData.Add (new ChartDataPoint (compareMaxIndex + 0.5, compareDataSet [compareMaxIndex], 0.0000000001));
				}
				// The minimum marker is skipped when it falls on the same hour as the maximum, so
				// one hour never gets two labels.
				if (actualDataSet [finalMinIndex] > 0 && finalMinIndex != runningDayMaxIndex) {
					MinData.Add (new ChartDataPoint (finalMinIndex + 0.5, actualDataSet [finalMinIndex], 0.0000000001));
				}
				if (actualDataSet [runningDayMaxIndex] > 0) {
					MaxData.Add (new ChartDataPoint (runningDayMaxIndex + 0.5, actualDataSet [runningDayMaxIndex], 0.0000000001));
				}
				if (lineValue > 0) {
					// The average label is placed at the right end of the line, beside the last
					// active hour.
					AvgData.Add (new ChartDataPoint (maxIndex + 1, lineValue, 0.00000000001));
				}

				chartIsVisible = true;
			}

			// Axis bounds are only changed when there is data, so an empty result leaves the
			// previous range in place while the chart is hidden.
			Device.BeginInvokeOnMainThread (() => {
				if (chartIsVisible) {
					((NumericalAxis)Chart.PrimaryAxis).Minimum = minIndex - 0.2;
					((NumericalAxis)Chart.PrimaryAxis).Maximum = maxIndex + 1.2;
				}
				Chart.IsVisible = chartIsVisible;
				Chart.Series [0].ItemsSource = ActualData;
				Chart.Series [1].ItemsSource = CompareData;
				LineDataChart.ItemsSource = LineData;
				
				// Each overlay becomes visible only when its list has a point. Lists left empty by
				// the conditions above hide their series.
				LineDataChart.IsVisible = LineData.Count > 0;
				AvgDataChart.ItemsSource = AvgData;
				AvgDataChart.IsVisible = AvgData.Count > 0;
				MinDataChart.ItemsSource = MinData;
				MinDataChart.IsVisible = MinData.Count > 0;
				MaxDataChart.ItemsSource = MaxData;
				MaxDataChart.IsVisible = MaxData.Count > 0;
				CMinDataChart.ItemsSource = CMinData;
				CMinDataChart.IsVisible = CMinData.Count > 0;
				CMaxDataChart.ItemsSource = CMaxData;
				CMaxDataChart.IsVisible = CMaxData.Count > 0;
			});

			Debug.WriteLine ("Update Series finished (DaySalesChartView): ");
		}

		double[] getSalesPerHour (IEnumerable<Sale> salesPerDay)
		{
			// Each Sale's salesTime is used directly as the index into 24 hourly slots. If two
			// entries share a slot, the later one wins. Null input gives all zeros.
			double[] hourResult = new double[24];
			if (salesPerDay != null) {
				foreach (var item in salesPerDay) {
					hourResult [item.salesTime] = item.salesAmount;
				}
			}
			return hourResult;
		}
			
		void Yaxis_LabelCreated (object sender, ChartAxisLabelEventArgs e)
		{
			// Positions are rendered with two decimals and a trailing euro sign, for example 12.5
			// becomes "12.50€".
			string value = string.Format ("{0:F2}€", e.Position);
			e.LabelContent = value; 
		}

		void Xaxis_LabelCreated (object sender, ChartAxisLabelEventArgs e)
		{
			// e.Position is hour from gastro day break
			string value = string.Format ("{0:D2}:00", ((int)e.Position + app.AppSettings.GastroDayBreak) % 24);
			e.LabelContent = value;
		}

		void initChartSeries()
		{
			// New instances, rather than Clear, let the bound series keep their old data until
			// updateSeries rebinds them on the main thread.
			ActualData = new List<ChartDataPoint> ();
			CompareData = new List<ChartDataPoint> ();
			LineData = new List<ChartDataPoint> ();
			AvgData = new List<ChartDataPoint> ();
			MinData = new List<ChartDataPoint> ();
			MaxData = new List<ChartDataPoint> ();
			CMinData = new List<ChartDataPoint> ();
			CMaxData = new List<ChartDataPoint>();
		}

        async void OnSalesClicked(object sender, EventArgs e)
        {
            AppSettings appSettings = ((App)App.Current).AppSettings;

            Model.ObvivoDataManager.DataBaseEntities.Site store = ((App)App.Current).dataProvider.GetCompanyStore();
            // Nothing opens without a company store or when the licence value, read as an int, is
            // below 2.
            if (store == null || (int)appSettings.Licence < 2)
                return;
			
            appSettings.SelectedSite = store.sitetoken;
            // The drill-down always opens on the current business day, even when the chart is
            // showing yesterday.
            String today = Localize.formatApiDate(app.AppSettings.GastroNow);
            appSettings.SetSelectedDateRange(today, ReviewPeriod.DAY);
			
            await ((App)App.Current).PushPageModalAsync(new SecondLevelControlPage(SecondLevelControlPage.PageType.Sales), true);
        }

    }
}
