/*
 * Builds the tile's view tree in code: three tappable sales bands, a rotated total and a top-five
 * chart, whose texts bind by property name to BindingContext.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ManagerAPP
{
    public partial class CompanyProductsGraphView : ContentView, ITile, IPageLifecycle, IPageRemoved
    {
		PageIndicator pageIndicator;
		Grid SalesGrid;
		StackLayout TotalSalesDescription;
		Label labelTotalText, labelTotalSales, OneToFiveLabel, SixToTenLabel, ElevenToRestLabel;
		Label Top1Column, Top2Column, Top3Column, Top4Column, Top5Column;

		void InitializeComponent()
		{
			// styles
			var styleTextLine1 = new Style(typeof(Label));
			styleTextLine1.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = AppColor.S000 });
			styleTextLine1.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 15d });
			styleTextLine1.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });

			var styleTextLine2 = new Style(typeof(Label));
			styleTextLine2.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = AppColor.S800 });
			styleTextLine2.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 13d });
			styleTextLine2.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });

			var stylePosLabel = new Style(typeof(Label));
			stylePosLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = AppColor.S000 });
			stylePosLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
			stylePosLabel.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None });
			stylePosLabel.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = AppColor.S300 });
			stylePosLabel.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand });
			stylePosLabel.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });
			stylePosLabel.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
			stylePosLabel.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });

			var stylePercentLabel = new Style(typeof(Label));
			stylePercentLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = AppColor.S800 });
			stylePercentLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 9d });
			stylePercentLabel.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = AppColor.P04 });
			stylePercentLabel.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None });
			stylePercentLabel.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.End });
			stylePercentLabel.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });

			Resources = new ResourceDictionary();
			Resources.Add("styleTextLine1", styleTextLine1);
			Resources.Add("styleTextLine2", styleTextLine2);
			Resources.Add("stylePosLabel", stylePosLabel);
			Resources.Add("stylePercentLabel", stylePercentLabel);

			// root
			var rootLayout = new AbsoluteLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			var mainStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 0
			};
			AbsoluteLayout.SetLayoutBounds(mainStack, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(mainStack, AbsoluteLayoutFlags.SizeProportional);

			// header
			var headerStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 0
			};
			var headerTap = new TapGestureRecognizer();
			headerTap.SetBinding(TapGestureRecognizer.CommandProperty, "FlipPageCommand");
			headerStack.GestureRecognizers.Add(headerTap);

			pageIndicator = new PageIndicator
			{
				Padding = new Thickness(0, 2, 0, 2),
				PageCount = 2,
				SelectedPage = 0
			};
			headerStack.Children.Add(pageIndicator);

			var headlineLabel = new Label
			{
				HorizontalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold,
				TextColor = AppColor.S300,
				FontSize = 14
			};
			headlineLabel.SetBinding(Label.TextProperty, "Headline");
			headerStack.Children.Add(headlineLabel);

			mainStack.Children.Add(headerStack);

			// chart area
			var chartLayout = new AbsoluteLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = AppColor.S000,
				Margin = new Thickness(0, 10, 0, 0)
			};

			// sales bands
			SalesGrid = new Grid
			{
				RowSpacing = 0,
				ColumnSpacing = 0,
				Margin = new Thickness(0, 0, 14, 0)
			};
			AbsoluteLayout.SetLayoutBounds(SalesGrid, new Rectangle(0, 0, 0.5, 1));
			AbsoluteLayout.SetLayoutFlags(SalesGrid, AbsoluteLayoutFlags.All);
			SalesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
			SalesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			SalesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
			SalesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			SalesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			SalesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

			var leftBar = new BoxView
			{
				BackgroundColor = AppColor.TINT,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill,
				Margin = new Thickness(0, 0, 2, 0)
			};
			Grid.SetColumn(leftBar, 0);
			Grid.SetRow(leftBar, 0);
			Grid.SetRowSpan(leftBar, 3);
			SalesGrid.Children.Add(leftBar);

			// 1 - 5
			var oneToFiveView = new ContentView { BackgroundColor = AppColor.P04 };
			Grid.SetRow(oneToFiveView, 0);
			Grid.SetColumn(oneToFiveView, 1);
			var oneToFiveTap = new TapGestureRecognizer();
			oneToFiveTap.Tapped += OnSalesClicked;
			oneToFiveView.GestureRecognizers.Add(oneToFiveTap);
			var oneToFiveStack = new StackLayout
			{
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(0, 5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 3
			};
			var oneToFivePercent = new Label { HorizontalOptions = LayoutOptions.Center, Style = styleTextLine1 };
			oneToFivePercent.SetBinding(Label.TextProperty, "One2FivePercent");
			oneToFiveStack.Children.Add(oneToFivePercent);
			var oneToFiveSales = new Label { HorizontalOptions = LayoutOptions.Center, Style = styleTextLine2 };
			oneToFiveSales.SetBinding(Label.TextProperty, "One2FiveSales");
			oneToFiveStack.Children.Add(oneToFiveSales);
			oneToFiveView.Content = oneToFiveStack;
			SalesGrid.Children.Add(oneToFiveView);

			// 6 - 10
			var sixToTenView = new ContentView { BackgroundColor = AppColor.P01 };
			Grid.SetRow(sixToTenView, 1);
			Grid.SetColumn(sixToTenView, 1);
			var sixToTenTap = new TapGestureRecognizer();
			sixToTenTap.Tapped += OnSalesClicked;
			sixToTenView.GestureRecognizers.Add(sixToTenTap);
			var sixToTenStack = new StackLayout
			{
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(0, 5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 3
			};
			var sixToTenPercent = new Label { HorizontalOptions = LayoutOptions.Center, Style = styleTextLine1 };
			sixToTenPercent.SetBinding(Label.TextProperty, "Six2TenPercent");
			sixToTenStack.Children.Add(sixToTenPercent);
			var sixToTenSales = new Label { HorizontalOptions = LayoutOptions.Center, Style = styleTextLine2 };
			sixToTenSales.SetBinding(Label.TextProperty, "Six2TenSales");
			sixToTenStack.Children.Add(sixToTenSales);
			sixToTenView.Content = sixToTenStack;
			SalesGrid.Children.Add(sixToTenView);

			// 11 - ...
			var elevenToRestView = new ContentView { BackgroundColor = AppColor.P00 };
			Grid.SetRow(elevenToRestView, 2);
			Grid.SetColumn(elevenToRestView, 1);
			elevenToRestView.SetBinding(VisualElement.IsVisibleProperty, "IsToday");
			var elevenToRestTap = new TapGestureRecognizer();
			elevenToRestTap.Tapped += OnSalesClicked;
			elevenToRestView.GestureRecognizers.Add(elevenToRestTap);
			var elevenToRestStack = new StackLayout
			{
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(0, 5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 3
			};
			var elevenToRestPercent = new Label { HorizontalOptions = LayoutOptions.Center, Style = styleTextLine1 };
			elevenToRestPercent.SetBinding(Label.TextProperty, "Eleven2RestPercent");
			elevenToRestStack.Children.Add(elevenToRestPercent);
			var elevenToRestSales = new Label { HorizontalOptions = LayoutOptions.Center, Style = styleTextLine2 };
			elevenToRestSales.SetBinding(Label.TextProperty, "Eleven2RestSales");
			elevenToRestStack.Children.Add(elevenToRestSales);
			elevenToRestView.Content = elevenToRestStack;
			SalesGrid.Children.Add(elevenToRestView);

			var rightBar = new BoxView
			{
				BackgroundColor = AppColor.S100,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill
			};
			Grid.SetColumn(rightBar, 2);
			Grid.SetRow(rightBar, 0);
			Grid.SetRowSpan(rightBar, 3);
			SalesGrid.Children.Add(rightBar);

			chartLayout.Children.Add(SalesGrid);

			// rotated total
			TotalSalesDescription = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 3,
				Rotation = -90,
				AnchorX = 0,
				AnchorY = 0,
				TranslationY = 28,
				TranslationX = 0
			};
			AbsoluteLayout.SetLayoutFlags(TotalSalesDescription, AbsoluteLayoutFlags.YProportional);
			AbsoluteLayout.SetLayoutBounds(TotalSalesDescription, new Rectangle(0, 1, 200, 28));
			var totalTap = new TapGestureRecognizer();
			totalTap.Tapped += OnSalesClicked;
			TotalSalesDescription.GestureRecognizers.Add(totalTap);

			labelTotalText = new Label
			{
				Text = (string)new TranslateExtension { Text = "daily_total" }.ProvideValue(null),
				FontSize = 14,
				TextColor = AppColor.S000,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};
			TotalSalesDescription.Children.Add(labelTotalText);

			labelTotalSales = new Label
			{
				FontSize = 17,
				FontAttributes = FontAttributes.Bold,
				TextColor = AppColor.S000,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			labelTotalSales.SetBinding(Label.TextProperty, "TotalSales");
			TotalSalesDescription.Children.Add(labelTotalSales);

			chartLayout.Children.Add(TotalSalesDescription);

			// band captions
			OneToFiveLabel = new Label
			{
				Text = "1 - 5",
				FontSize = 10,
				TextColor = AppColor.S000,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center
			};
			AbsoluteLayout.SetLayoutFlags(OneToFiveLabel, AbsoluteLayoutFlags.YProportional);
			AbsoluteLayout.SetLayoutBounds(OneToFiveLabel, new Rectangle(0, 1, 0, 14));
			chartLayout.Children.Add(OneToFiveLabel);

			SixToTenLabel = new Label
			{
				Text = "6 - 10",
				FontSize = 10,
				TextColor = AppColor.S000,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center
			};
			AbsoluteLayout.SetLayoutFlags(SixToTenLabel, AbsoluteLayoutFlags.YProportional);
			AbsoluteLayout.SetLayoutBounds(SixToTenLabel, new Rectangle(0, 1, 0, 14));
			chartLayout.Children.Add(SixToTenLabel);

			ElevenToRestLabel = new Label
			{
				Text = "11 - ...",
				FontSize = 10,
				TextColor = AppColor.S000,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center
			};
			AbsoluteLayout.SetLayoutFlags(ElevenToRestLabel, AbsoluteLayoutFlags.YProportional);
			AbsoluteLayout.SetLayoutBounds(ElevenToRestLabel, new Rectangle(0, 1, 0, 14));
			chartLayout.Children.Add(ElevenToRestLabel);

			// top 5 chart
			var topGrid = new Grid
			{
				RowSpacing = 0,
				ColumnSpacing = 3
			};
			AbsoluteLayout.SetLayoutBounds(topGrid, new Rectangle(1, 0, 0.5, 1));
			AbsoluteLayout.SetLayoutFlags(topGrid, AbsoluteLayoutFlags.All);
			topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			topGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
			topGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			topGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });

			var headFirst = new Label
			{
				Style = stylePosLabel,
				Text = "1",
				BackgroundColor = AppColor.S100,
				Margin = new Thickness(0, 0, 0, 3)
			};
			Grid.SetRow(headFirst, 0);
			Grid.SetColumn(headFirst, 0);
			topGrid.Children.Add(headFirst);

			var headTitle = new Label
			{
				Style = stylePosLabel,
				Margin = new Thickness(-3, 0, -3, 3),
				BackgroundColor = AppColor.S050,
				TextColor = AppColor.S500,
				FontSize = 10
			};
			headTitle.SetBinding(Label.TextProperty, "Top5Head");
			Grid.SetRow(headTitle, 0);
			Grid.SetColumn(headTitle, 1);
			Grid.SetColumnSpan(headTitle, 3);
			topGrid.Children.Add(headTitle);

			var headLast = new Label
			{
				Style = stylePosLabel,
				Text = "5",
				BackgroundColor = AppColor.S100,
				Margin = new Thickness(0, 0, 0, 3)
			};
			Grid.SetRow(headLast, 0);
			Grid.SetColumn(headLast, 4);
			topGrid.Children.Add(headLast);

			var top1Layout = new AbsoluteLayout();
			Grid.SetRow(top1Layout, 1);
			Grid.SetColumn(top1Layout, 0);
			Top1Column = new Label { Style = stylePercentLabel };
			AbsoluteLayout.SetLayoutFlags(Top1Column, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(Top1Column, new Rectangle(0, 0, 1, 1));
			Top1Column.SetBinding(Label.TextProperty, "Top1Percent");
			top1Layout.Children.Add(Top1Column);
			topGrid.Children.Add(top1Layout);

			var top2Layout = new AbsoluteLayout();
			Grid.SetRow(top2Layout, 1);
			Grid.SetColumn(top2Layout, 1);
			Top2Column = new Label { Style = stylePercentLabel };
			AbsoluteLayout.SetLayoutFlags(Top2Column, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(Top2Column, new Rectangle(0, 1, 1, 0.8));
			Top2Column.SetBinding(Label.TextProperty, "Top2Percent");
			top2Layout.Children.Add(Top2Column);
			topGrid.Children.Add(top2Layout);

			var top3Layout = new AbsoluteLayout();
			Grid.SetRow(top3Layout, 1);
			Grid.SetColumn(top3Layout, 2);
			Top3Column = new Label { Style = stylePercentLabel };
			AbsoluteLayout.SetLayoutFlags(Top3Column, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(Top3Column, new Rectangle(0, 1, 1, 0.6));
			Top3Column.SetBinding(Label.TextProperty, "Top3Percent");
			top3Layout.Children.Add(Top3Column);
			topGrid.Children.Add(top3Layout);

			var top4Layout = new AbsoluteLayout();
			Grid.SetRow(top4Layout, 1);
			Grid.SetColumn(top4Layout, 3);
			Top4Column = new Label { Style = stylePercentLabel };
			AbsoluteLayout.SetLayoutFlags(Top4Column, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(Top4Column, new Rectangle(0, 1, 1, 0.4));
			Top4Column.SetBinding(Label.TextProperty, "Top4Percent");
			top4Layout.Children.Add(Top4Column);
			topGrid.Children.Add(top4Layout);

			var top5Layout = new AbsoluteLayout();
			Grid.SetRow(top5Layout, 1);
			Grid.SetColumn(top5Layout, 4);
			Top5Column = new Label { Style = stylePercentLabel };
			AbsoluteLayout.SetLayoutFlags(Top5Column, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(Top5Column, new Rectangle(0, 1, 1, 0.2));
			Top5Column.SetBinding(Label.TextProperty, "Top5Percent");
			top5Layout.Children.Add(Top5Column);
			topGrid.Children.Add(top5Layout);

			var favoritesLabel = new Label
			{
				Text = (string)new TranslateExtension { Text = "fav_plus_top5" }.ProvideValue(null),
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(-3, 0, -3, 3),
				BackgroundColor = Color.Transparent,
				TextColor = AppColor.S500,
				FontSize = 10
			};
			Grid.SetRow(favoritesLabel, 1);
			Grid.SetColumn(favoritesLabel, 1);
			Grid.SetColumnSpan(favoritesLabel, 3);
			topGrid.Children.Add(favoritesLabel);

			var pos1 = new Label { Style = stylePosLabel, Text = "1" };
			Grid.SetRow(pos1, 2);
			Grid.SetColumn(pos1, 0);
			topGrid.Children.Add(pos1);

			var pos2 = new Label { Style = stylePosLabel, Text = "2" };
			Grid.SetRow(pos2, 2);
			Grid.SetColumn(pos2, 1);
			topGrid.Children.Add(pos2);

			var pos3 = new Label { Style = stylePosLabel, Text = "3" };
			Grid.SetRow(pos3, 2);
			Grid.SetColumn(pos3, 2);
			topGrid.Children.Add(pos3);

			var pos4 = new Label { Style = stylePosLabel, Text = "4" };
			Grid.SetRow(pos4, 2);
			Grid.SetColumn(pos4, 3);
			topGrid.Children.Add(pos4);

			var pos5 = new Label { Style = stylePosLabel, Text = "5" };
			Grid.SetRow(pos5, 2);
			Grid.SetColumn(pos5, 4);
			topGrid.Children.Add(pos5);

			chartLayout.Children.Add(topGrid);

			mainStack.Children.Add(chartLayout);
			rootLayout.Children.Add(mainStack);

			// flip button
			var flipButton = new Button
			{
				Image = "icon_page_flip.png",
				WidthRequest = 30,
				HeightRequest = 30,
				BackgroundColor = Color.Transparent,
				Margin = new Thickness(0, 0, -4, 0)
			};
			AbsoluteLayout.SetLayoutBounds(flipButton, new Rectangle(1, 0, 30, 30));
			AbsoluteLayout.SetLayoutFlags(flipButton, AbsoluteLayoutFlags.PositionProportional);
			flipButton.SetBinding(VisualElement.IsVisibleProperty, "IsFlipPageVisible");
			flipButton.SetBinding(Button.CommandProperty, "FlipPageCommand");
			rootLayout.Children.Add(flipButton);

			Content = rootLayout;
		}
    }
}
