/*
 * Shows a centred horizontal row of buttons, one per ActionButtonModel, each bound to its model.
 * AddActionButtons replaces the whole row, and LayoutChildren shares the available width among the
 * buttons before the base layout runs.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ManagerAPP
{
    public class ActionPanel : ContentView
    {
        private StackLayout parent = new StackLayout();
        public ActionPanel()
        {
            this.parent.Orientation = StackOrientation.Horizontal;
            this.parent.HorizontalOptions = LayoutOptions.CenterAndExpand;
            this.parent.VerticalOptions = LayoutOptions.CenterAndExpand;
            if (AppDefines.IS_IPHONE_X)
            {
                this.parent.Padding = new Thickness(0, 1, 0, 16);
            }
            else
            {
                this.parent.Padding = new Thickness(0, 1, 0, 1);
            }
            
            this.Content = parent;
        }

        private void AddActionButton(ActionButtonModel action)
        {
            ActionButton button = new ActionButton();
            button.BindingContext = action;
            this.parent.Children.Add(button);
        }

        public void AddActionButtons(ICollection<ActionButtonModel> buttons)
        {
            // Earlier buttons are removed, so each call replaces the row; buttons must not be null
            // or the foreach throws.
            this.parent.Children.Clear();
            foreach (ActionButtonModel action in buttons)
            {
                AddActionButton(action);
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (parent.Children.Count > 0)
            {
                // 42 units are held back and each button gets at most 80. For example, width 375
                // with 3 buttons gives 111, which is capped to 80, while width 300 with 5 buttons
                // gives 51.6.
                double w = Math.Min((width-42) / parent.Children.Count, 80);
                //layout children
                foreach (var child in parent.Children)
                {
                    // The width is set before base.LayoutChildren so the row is laid out with
                    // these requests.
                    child.WidthRequest = w;
                }
            }
            base.LayoutChildren(x, y, width, height);
        }
    }
}
