/*
 * A tile view whose layout comes from its XAML, plus a row view that builds its layout in code.
 * The row is a single-row grid whose cells bind to properties of the inherited binding context.
 * Those properties are spos, Name, Sales, Quantity, Percent, ChangeImage, ChangeImageVisible,
 * IsLoading and BusySize. A thin separator sits below the grid.
 */
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;

namespace ManagerAPP
{
	public partial class CompanyProductsListView : ContentView, ITile
	{

		public CompanyProductsListView()
		{
			// Loads the XAML-defined layout; named elements from the markup exist only after this
			// call.
			InitializeComponent();
		}
	}

	public class CompanyProductsListItem : StackLayout
	{
		public CompanyProductsListItem()
		{
			// One converter instance serves all three IsLoading opacity bindings below, so sales,
			// quantity and percent change opacity together.
			var loadingConverter = new IsLoadingOpacityConverter();

			Orientation = StackOrientation.Vertical;
			// Bottom padding is zero so the separator added last sits flush against the next row.
			Padding = new Thickness(2, 2, 2, 0);
			Spacing = 0;

			var grid = new Grid
			{
				ColumnSpacing = 5,
				RowSpacing = 2,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			// Fixed widths 10, 60, 35, 40 and 15 plus four 5-unit gaps take 180, and the name
			// column gets the rest. For example, a 364-wide row minus 4 of padding leaves 360 -
			// 180 = 180 for the name.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var positionLabel = new Label
			{
				FontSize = 8,
				HorizontalOptions = LayoutOptions.End,
				TextColor = AppColor.S100,
				VerticalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold,
				Margin = new OnPlatform<Thickness> { iOS = new Thickness(0, 2, 0, 0) }
			};
			positionLabel.SetBinding(Label.TextProperty, "spos");
			// No column is set, so the label lands in column 0, the 10-wide slot.
			grid.Children.Add(positionLabel);

			var nameLabel = new Label
			{
				FontSize = 12,
				FontAttributes = FontAttributes.Bold,
				TextColor = AppColor.S800,
				LineBreakMode = LineBreakMode.MiddleTruncation,
				VerticalOptions = LayoutOptions.Center,
				Margin = new OnPlatform<Thickness> { Android = new Thickness(0, -1, 0, 0) }
			};
			nameLabel.SetBinding(Label.TextProperty, "Name");
			Grid.SetColumn(nameLabel, 1);
			grid.Children.Add(nameLabel);

			var salesLabel = new Label
			{
				FontSize = 11,
				HorizontalOptions = LayoutOptions.End,
				TextColor = AppColor.S400,
				LineBreakMode = LineBreakMode.NoWrap,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0, 0, 0, 0)
			};
			salesLabel.SetBinding(Label.TextProperty, "Sales");
			Grid.SetColumn(salesLabel, 2);
			salesLabel.SetBinding(VisualElement.OpacityProperty, new Binding("IsLoading", converter: loadingConverter));
			grid.Children.Add(salesLabel);

			var quantityLabel = new Label
			{
				FontSize = 11,
				HorizontalOptions = LayoutOptions.End,
				TextColor = AppColor.S400,
				LineBreakMode = LineBreakMode.NoWrap,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0, 0, 0, 0)
			};
			quantityLabel.SetBinding(Label.TextProperty, "Quantity");
			Grid.SetColumn(quantityLabel, 3);
			quantityLabel.SetBinding(VisualElement.OpacityProperty, new Binding("IsLoading", converter: loadingConverter));
			grid.Children.Add(quantityLabel);

			var percentLabel = new Label
			{
				FontSize = 12,
				HorizontalOptions = LayoutOptions.End,
				TextColor = AppColor.S800,
				LineBreakMode = LineBreakMode.NoWrap,
				VerticalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold
			};
			percentLabel.SetBinding(Label.TextProperty, "Percent");
			Grid.SetColumn(percentLabel, 4);
			percentLabel.SetBinding(VisualElement.OpacityProperty, new Binding("IsLoading", converter: loadingConverter));
			percentLabel.Margin = new OnPlatform<Thickness> { Android = new Thickness(0, -1, 0, 0) };
			grid.Children.Add(percentLabel);

			var changeImage = new Image
			{
				WidthRequest = 15,
				HeightRequest = 15,
				VerticalOptions = LayoutOptions.Center
			};
			changeImage.SetBinding(Image.SourceProperty, "ChangeImage");
			Grid.SetColumn(changeImage, 5);
			// ChangeImageVisible drives opacity rather than IsVisible, so a hidden image still
			// reserves its 15-wide column.
			changeImage.SetBinding(VisualElement.OpacityProperty, "ChangeImageVisible");
			grid.Children.Add(changeImage);

			var busyIndicator = new SfBusyIndicator
			{
				AnimationType = AnimationTypes.Gear
			};
			busyIndicator.SetBinding(SfBusyIndicator.IsBusyProperty, "IsLoading");
			// IsLoading drives both the spinning state and visibility, so the indicator takes no
			// part in layout when not loading.
			busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsLoading");
			busyIndicator.SetValue(SfBusyIndicator.TextColorProperty, AppColor.S100);
			Grid.SetColumn(busyIndicator, 4);
			// Spanning columns 4 and 5 places the spinner over the percent value and the change
			// image, whose area it occupies while loading.
			Grid.SetColumnSpan(busyIndicator, 2);
			busyIndicator.HorizontalOptions = LayoutOptions.End;
			busyIndicator.VerticalOptions = LayoutOptions.Center;
			busyIndicator.HeightRequest = 22;
			busyIndicator.WidthRequest = 22;
			// The view box size follows BusySize from the binding context, while the outer request
			// stays fixed at 22 by 22.
			busyIndicator.SetBinding(SfBusyIndicator.ViewBoxHeightProperty, "BusySize");
			busyIndicator.SetBinding(SfBusyIndicator.ViewBoxWidthProperty, "BusySize");
			busyIndicator.SetValue(SfBusyIndicator.DurationProperty, 5f);
			grid.Children.Add(busyIndicator);

			Children.Add(grid);

			// A 0.75-high line in a stack with zero spacing gives a hairline divider under each
			// row.
			var separator = new BoxView
			{
				HeightRequest = 0.75,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Color = AppColor.S300
			};
			Children.Add(separator);
		}
	}
}
