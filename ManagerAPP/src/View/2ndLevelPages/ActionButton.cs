/*
 * Shows a tappable icon with a small caption below it, with all content taken from bindings on its
 * BindingContext: "Text", "TextColor", "Icon", "TintColor", "IsSelected", "SelectedImage" and
 * "Clicked". The tinted icon and an overlay image share one 36x36 grid cell above a tail-truncated
 * label. A tap anywhere on the stack runs the bound "Clicked" command.
 */
using Xamarin.Forms;
using ManagerAPP.NativeRenderers;

namespace ManagerAPP
{
    public class ActionButton : ContentView
    {
        Label label = new Label();
        TintedIcon image = new TintedIcon();
        Image overlayImage = new Image();
        StackLayout layout = new StackLayout();
        private Grid imageGrid = new Grid();

        public ActionButton()
        {
            label.FontSize = 10.0;
            label.HorizontalOptions = LayoutOptions.CenterAndExpand;
            label.VerticalOptions = LayoutOptions.Fill;
            label.SetBinding(Label.TextProperty, new Binding("Text"));
            label.SetBinding(Label.TextColorProperty, new Binding("TextColor"));
            label.LineBreakMode = LineBreakMode.TailTruncation;

            image.HeightRequest = 36.0;
            image.WidthRequest = 36.0;
            image.HorizontalOptions = LayoutOptions.Fill;
            image.VerticalOptions = LayoutOptions.Fill;

            overlayImage.HeightRequest = 36.0;
            overlayImage.WidthRequest = 36.0;
            overlayImage.HorizontalOptions = LayoutOptions.Fill;
            overlayImage.VerticalOptions = LayoutOptions.Fill;

            image.SetBinding(Image.SourceProperty, new Binding("Icon"));
            image.SetBinding(TintedIcon.TintColorProperty, new Binding("TintColor"));

            // The overlay image is visible only while the bound IsSelected is true, and it shows
            // SelectedImage over the icon.
            overlayImage.SetBinding(Image.IsVisibleProperty, new Binding("IsSelected"));
            overlayImage.SetBinding(Image.SourceProperty, new Binding("SelectedImage"));

            imageGrid.RowSpacing = 0.0;
            imageGrid.ColumnSpacing = 0.0;
            imageGrid.HeightRequest = 36.0;
            imageGrid.WidthRequest = 36.0;
            imageGrid.HorizontalOptions = LayoutOptions.CenterAndExpand;
            imageGrid.VerticalOptions = LayoutOptions.Fill;
            // The single fixed 36-unit row and column match the 36x36 size requests, so both
            // images fill exactly the same cell.
            imageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36.0) });
            imageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36.0) });
            imageGrid.Children.Add(image, 0, 0);
            // Added after the icon so that it draws on top of it in the shared cell 0,0.
            imageGrid.Children.Add(overlayImage, 0, 0);

            layout.Orientation = StackOrientation.Vertical;
            layout.Spacing = 0.0;
            layout.Children.Add(imageGrid);
            layout.Children.Add(label);

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();

            // The recognizer is on the whole stack, so taps on the caption count too. Nothing runs
            // until a binding context exposes a Clicked command.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("Clicked"));
            layout.GestureRecognizers.Add(tapGestureRecognizer);
            Content = layout;
        }
    }
}
