/*
 * Draws a row of small round dots, one per carousel page, and fills the dot of the selected page.
 * Two bindable properties drive it. A PageCount change adds or removes dots at the end of the row,
 * and a SelectedPage change clears the old dot and fills the new one. Both go through instance
 * handlers that edit the horizontal stack directly, so the child at index i always stands for page
 * i.
 */
using RoundedBoxView.Forms.Plugin.Abstractions;
using System;
using System.Linq;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class PageIndicator : ContentView
    {
        /// <summary>
        /// Dots in page order; the child at index i belongs to page i, and the child count follows
        /// PageCount.
        /// </summary>
        StackLayout pages;

        //#####################################################################
        // constructors

        public PageIndicator() {
            this.pages = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 4.0
            };
            // One unfilled dot matches the PageCount default of 1, so later count changes only add
            // or remove the difference.
            pages.Children.Add(CreatePageIndicator(false));

            this.Content = pages;
        }

        //#####################################################################
        // SelectedPage

        public static readonly BindableProperty SelectedPageProperty =
            BindableProperty.Create("SelectedPage", typeof(int), typeof(PageIndicator), -1,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnSelectedPageChanged);

        /// <summary>
        /// Static property-changed callback; it unboxes both values as int and forwards them to the
        /// instance handler of the same name.
        /// </summary>
        public static void OnSelectedPageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((PageIndicator)bindable).OnSelectedPageChanged((int)oldValue, (int)newValue);
        }

        /// <summary>
        /// Zero-based index of the filled dot. The default of -1 leaves every dot unfilled because
        /// UpdatePageIndicator ignores indexes outside the row.
        /// </summary>
        public int SelectedPage
        {
            set { SetValue(SelectedPageProperty, value); }
            get { return (int)GetValue(SelectedPageProperty); }
        }

        //#####################################################################
        // PageCount

        public static readonly BindableProperty PageCountProperty =
            BindableProperty.Create("PageCount", typeof(int), typeof(PageIndicator), 1,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnPageCountChanged);

        public static void OnPageCountChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((PageIndicator)bindable).OnPageCountChanged((int)oldValue, (int)newValue);
        }

        /// <summary>
        /// Number of dots shown, starting at 1; each change is applied as a difference to the
        /// existing row.
        /// </summary>
        public int PageCount
        {
            set { SetValue(PageCountProperty, value); }
            get { return (int)GetValue(PageCountProperty); }
        }

        //#####################################################################
        // private methods
        
        private View CreatePageIndicator(bool selected = false)
        {
            // Selected dots are filled with P01 and have no border, while unselected ones are
            // transparent with a 1-unit S300 border. At 8 by 8 with corner radius 4, each dot is a
            // circle.
            return new RoundedBoxView.Forms.Plugin.Abstractions.RoundedBoxView()
            {
                BorderColor = AppColor.S300,
                BorderThickness = selected ? 0 : 1,
                BackgroundColor = selected ? AppColor.P01 : Color.Transparent,
                CornerRadius = 4.0,
                WidthRequest = 8.0,
                HeightRequest = 8.0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
        }
        
        private void UpdatePageIndicator(int i, bool selected)
        {
            // Indexes outside the row are ignored, which lets callers pass -1 or the index of a
            // dot that was just removed.
            if(i >= 0 && i < pages.Children.Count)
            {
                // On Android the dot is replaced by a newly built one at the same index. Other
                // platforms restyle the existing view in place with the same values
                // CreatePageIndicator uses.
                if(Device.OS == TargetPlatform.Android)
                {
                    pages.Children.RemoveAt(i);
                    pages.Children.Insert(i, CreatePageIndicator(selected));
                } else
                {
                    RoundedBoxView.Forms.Plugin.Abstractions.RoundedBoxView view = (RoundedBoxView.Forms.Plugin.Abstractions.RoundedBoxView)pages.Children.ElementAt(i);
                    view.BorderThickness = selected ? 0 : 1;
                    view.BackgroundColor = selected ? AppColor.P01 : Color.Transparent;
                }
                
            }
        }

        //#####################################################################
        // events

        void OnSelectedPageChanged(int oldValue, int newValue) {
            // The old dot is cleared before the new one is filled, so setting the same index again
            // leaves it filled.
            this.UpdatePageIndicator(oldValue, false);
            this.UpdatePageIndicator(newValue, true);
        }

        void OnPageCountChanged(int oldValue, int newValue) {
            // Growing appends unselected dots; going from 3 to 5 adds two at the end.
            if (oldValue < newValue) {
                for (int i = 0; i < (newValue - oldValue); i++) {
                    pages.Children.Add(CreatePageIndicator(false));
                }
            }

            if (oldValue > newValue) {
                for (int i = 0; i < (oldValue - newValue); i++) {
                    // Removes from the end of the row: going from 5 to 3 removes index 4, then
                    // index 3, so the remaining dots keep their indexes.
                    pages.Children.RemoveAt(oldValue - i - 1);
                }

                // A selection on a removed dot is cleared. Setting -1 re-enters
                // OnSelectedPageChanged, whose attempt to clear the old index is skipped because
                // that dot is gone.
                if(this.SelectedPage >= newValue) {
                    this.SelectedPage = -1;
                }
            }
        }
    }
}
