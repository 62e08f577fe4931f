using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xunit;

namespace ManagerAPP.Tests
{
    // The Xamarin.Forms stand-in and its XAML build step, through the project's own views and view models.
    public class XamlTests
    {
        [Fact]
        public void PeriodPopupLoadsItsXamlWithNamesStaticValuesAndStyles()
        {
            // the constructor itself uses the named parts grid and frame (2 columns: the other two get width 0)
            var menu = new ReviewPeriodPopupMenu(2);

            var fields = typeof(ReviewPeriodPopupMenu).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => typeof(Element).IsAssignableFrom(f.FieldType)).ToList();
            Assert.Equal(new[] { "frame", "grid", "btnday", "btnweek", "btnmonth", "btnyear" }, fields.Select(f => f.Name));
            Assert.All(fields, f => Assert.NotNull(f.GetValue(menu)));

            var frame = (Frame)menu.Content;
            var grid = (Grid)frame.Content;
            Assert.Equal(AppColor.S900, frame.OutlineColor);               // {x:Static}
            Assert.Equal(new Thickness(5, 5, 1, 5), frame.Padding);        // "5,5,5,5" less 2 per hidden column
            Assert.Equal(0, grid.ColumnDefinitions[3].Width.Value);

            var day = menu.FindByName<Button>("btnday");                   // Style PopupButton3 BasedOn PopupButton
            Assert.Equal(AppColor.S200, day.BackgroundColor);
            Assert.Equal(AppColor.S900, day.TextColor);
            Assert.Equal(12, day.FontSize);
            Assert.Equal(48, day.HeightRequest);
            Assert.Equal("day", day.CommandParameter);
            Assert.Equal(4, Grid.GetRow(day));

            menu.Layout(new Rectangle(0, 0, 360, 640));                   // Frame: EndAndExpand, Margin 5
            Assert.Equal(635, frame.Bounds.Bottom, 3);
            Assert.True(day.Width > 0 && day.Height == 48);
        }

        [Fact]
        public void BindingWithAProjectConverterFollowsTheViewModel()
        {
            var model = new ActionButtonModel("Refresh", "refresh.png", m => { });
            var label = new Label();
            label.SetBinding(VisualElement.OpacityProperty, new Binding("IsSelected", converter: new IsLoadingOpacityConverter()));
            label.SetBinding(Label.TextColorProperty, "TextColor");
            var view = new ContentView { Content = new StackLayout { Children = { label } } };

            view.BindingContext = model;                                    // inherited down the tree
            Assert.Equal(1.0, label.Opacity);
            Assert.Equal(AppColor.TINT, label.TextColor);

            model.IsSelected = true;
            Assert.Equal(0.0, label.Opacity);

            model.IsEnabled = false;                                        // also deselects
            Assert.Equal(AppColor.S300, label.TextColor);
            Assert.Equal(1.0, label.Opacity);

            view.BindingContext = null;
            Assert.Equal(Color.Default, label.TextColor);
        }

        [Fact]
        public void ActionButtonTapRunsTheModelsCommand()
        {
            ActionButtonModel tapped = null;
            var model = new ActionButtonModel(3, "Refresh", "refresh.png", m => tapped = m);
            var button = new ActionButton { BindingContext = model };

            var layout = (StackLayout)button.Content;
            var tap = layout.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            tap.SendTapped(layout);

            Assert.Same(model, tapped);
            Assert.Equal("Refresh", layout.Children.OfType<Label>().Single().Text);
        }
    }
}
