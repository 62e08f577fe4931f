/*
 * A carousel page that passes show, hide and remove lifecycle calls from its parent on to the
 * child page currently shown, and can lock users onto one page. pageState records where this page
 * is in its own lifecycle; child events on swipes fire only while it is Showing. previousPage
 * remembers the last current page, so that a swipe shows the new page and then hides the old one.
 * Locking clears IsSwipeEnabled and, outside iOS, moves every other child into savedPages, which
 * marks the locked state until EnableSliding puts them back.
 */
namespace ManagerAPP
{
    using Xamarin.Forms;
    using ManagerApp;
    using System.Collections.Generic;
    using System.Linq;

    public class CarouselPageEx : CarouselPage, IPageLifecycle, IPageRemoved
    {
        static readonly string TAG = "UI";
        Page previousPage;
        /// <summary>
        /// Starts Hidden; swipes before DidShow change the current page without firing child
        /// events.
        /// </summary>
        protected PageLifecyleState pageState = PageLifecyleState.Hidden;
        /// <summary>
        /// Non-null while sliding is disabled; holds all children in their original order,
        /// including the current one.
        /// </summary>
        protected List<Element> savedPages = null;

        public static readonly BindableProperty IsSwipeEnabledProperty =
            BindableProperty.Create<CarouselPageEx, bool>(p => p.IsSwipeEnabled, true);

        public CarouselPageEx(string name) 
        {
            Title = name;
            Logger.T(TAG, $"CarouselPage: {name} created");
        }
        public bool IsSwipeEnabled
        {
            get { return (bool)GetValue(IsSwipeEnabledProperty); }
            set { SetValue(IsSwipeEnabledProperty, value); }
        }

        /// <summary>
        /// When the Page is deleted the Event DidRemove is called if the Page is not handled by the Parent Page. 
        /// If it is handled (f.e. suspended) by the Parent next time the Page is shown. 
        /// </summary>
        /// <param name="child"></param>
        protected override void OnChildRemoved(Element child)
        {
            base.OnChildRemoved(child);
            // Once this page is Removed, DidRemove itself notifies the children, so the
            // Children.Clear there does not notify them a second time; pages parked in savedPages
            // are only detached, not removed.
            if (pageState != PageLifecyleState.Removed)
            {
                if (child is IPageRemoved && (savedPages == null || !savedPages.Contains(child)))
                    ((IPageRemoved)child).DidRemove();
            }
        }
        protected override void OnCurrentPageChanged()
        {
            Logger.T(TAG, $"{Title} OnCurrentPageChanged: prev={previousPage?.Title??"null"}, curr={CurrentPage?.Title ?? "null"}");

            // The new page is shown before the old page is hidden, and the tracker is told about
            // the new screen in between.
            if (pageState == PageLifecyleState.Showing)
            {
                if (CurrentPage is IPageLifecycle)
                {
                    ((IPageLifecycle)CurrentPage).WillShow();
                    ((IPageLifecycle)CurrentPage).DidShow();
                }

                if (CurrentPage != null)
                    AppTracker.Tracker.SetCurrentScreen(CurrentPage.Title, CurrentPage.GetType().FullName);

                if (previousPage != null && previousPage is IPageLifecycle)
                {
                    ((IPageLifecycle)previousPage).WillHide();
                    ((IPageLifecycle)previousPage).DidHide();
                }
            }
            // Updated even when not Showing, so the next swipe hides the right page.
            previousPage = CurrentPage;

            base.OnCurrentPageChanged();
        }
        protected override void OnAppearing()
        {
            Logger.T(TAG, $"OnAppearing: {Title}");

            // Seeds previousPage with the first child so the first swipe has a page to hide.
            if (previousPage == null && Children.Count > 0)
                previousPage = Children[0];

            base.OnAppearing();
        }
        public virtual void WillShow()
        {
            Logger.T(TAG, "WillShow: " + Title);

            pageState = PageLifecyleState.WillShow;
            if (CurrentPage != null && CurrentPage is IPageLifecycle)
                ((IPageLifecycle)CurrentPage).WillShow();
        }
        public virtual void DidShow()
        {
            Logger.T(TAG, "DidShow: " + Title);

            pageState = PageLifecyleState.Showing;
            if (CurrentPage != null && CurrentPage is IPageLifecycle)
                ((IPageLifecycle)CurrentPage).DidShow();

            if (CurrentPage != null)
                AppTracker.Tracker.SetCurrentScreen(CurrentPage.Title, CurrentPage.GetType().FullName);
        }
        public virtual void WillHide()
        {
            Logger.T(TAG, "WillHide: " + Title);

            pageState = PageLifecyleState.WillHide;
            if (CurrentPage != null && CurrentPage is IPageLifecycle)
                ((IPageLifecycle)CurrentPage).WillHide();
        }
        public virtual void DidHide()
        {
            Logger.T(TAG, "DidHide: " + Title);

            pageState = PageLifecyleState.Hidden;
            if (CurrentPage != null && CurrentPage is IPageLifecycle)
                ((IPageLifecycle)CurrentPage).DidHide();
        }
        public virtual void DidRemove()
        {
            Logger.T(TAG, "DidRemove: " + Title);

            // Set before clearing so OnChildRemoved skips each child; iterating over a copy keeps
            // the loop independent of changes to Children.
            pageState = PageLifecyleState.Removed;
            foreach (ContentPage p in Children.ToArray())
            {
                if (p is IPageRemoved)
                    ((IPageRemoved)p).DidRemove();
            }
            Children.Clear();
        }

        public void ToggleSliding()
        {
            if (savedPages == null) DisableSliding(); else EnableSliding();
        }
        public void DisableSliding()
        {
            IsSwipeEnabled = false;
            // On iOS only the property changes; elsewhere the other pages are removed so nothing
            // is left to swipe to, and with a single child nothing is saved.
            if (Device.OS != TargetPlatform.iOS && Children.Count > 1)
            {
                savedPages = new List<Element>(Children);
                foreach(Element p in savedPages)
                {
                    if (p != CurrentPage)
                        Children.Remove((ContentPage)p);
                }
            }
        }
        public void EnableSliding()
        {
            IsSwipeEnabled = true;
            if (Device.OS != TargetPlatform.iOS && savedPages != null)
            {
                // Pages go back in ascending saved order at their saved index, which rebuilds the
                // original order: saved [A,B,C] with B current gives [B], then [A,B], then
                // [A,B,C].
                foreach (Element p in savedPages)
                {
                    if (p != CurrentPage)
                        Children.Insert(savedPages.IndexOf(p), (ContentPage)p);
                }
                // Cleared after the loop, which still reads it for the indices.
                savedPages = null;
                if (Device.OS == TargetPlatform.Android && Children.IndexOf(CurrentPage) > 1)
                {
                    //bug?? CarouselPage displaces after insert on android
                    SelectedItem = CurrentPage;
                    ContentPage p = CurrentPage;
                    CurrentPage = null;
                    CurrentPage = p;
                }
            }
        }
    }
}
