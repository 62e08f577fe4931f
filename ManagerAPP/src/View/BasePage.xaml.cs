/*
 * Base page that hosts tile views in an absolute layout and passes its own show, hide and remove
 * lifecycle on to them. Each tile normally sits inside a padded ContentView frame with
 * proportional bounds. The tiles list keeps the tile components, not their frames, and
 * GetTileFrame finds a tile's frame by walking up its parents. pageState records the last
 * lifecycle call, so tiles added while the page is Showing get WillShow and DidShow at once. The
 * page also layers views on pageContent (child 0 is the base, child 1 an on-top view or overlay
 * mask, child 2 an overlay view) and keeps a separate overlay inside mainContent.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BasePage : ContentPage, IPageLifecycle, IPageRemoved
	{
		private static readonly string TAG = "UI";

		/// <summary>
		/// Set from the page resources in the constructor; stays null if no "TileTemplate" resource
		/// exists, and tiles then get a null ControlTemplate.
		/// </summary>
		private ControlTemplate tileTemplate;
		/// <summary>
		/// Set by the lifecycle methods below; IsShowing is true only from DidShow until the next
		/// WillHide, DidHide or DidRemove.
		/// </summary>
		private PageLifecyleState pageState;
        /// <summary>
        /// Entries can be null after RemoveTile(tile, true); the positional AddTile reuses those
        /// empty slots.
        /// </summary>
        private List<View> tiles = new List<View>();

        public MenuBarView MenuBar { get { return menuBar; } }
        public View NavigationDrawer { get { return null; } }
		public AbsoluteLayout MainContent { get { return mainContent; } }
		public ActionPanel ActionBar { get { return actionBar; } }
		/// <summary>
		/// Returns a copy, so callers cannot change the list, but it may contain null slots.
		/// </summary>
		public View[] Tiles { get { return tiles.ToArray(); } }

		public bool IsShowing { get { return pageState == PageLifecyleState.Showing; } }
		public PageLifecyleState PageState { get { return pageState; } }

		public BasePage(string title)
		{
			Title = title;

			// Must run before the resource lookup, because Resources are filled from the XAML.
			InitializeComponent();

			object templateObj;
			if (Resources.TryGetValue("TileTemplate", out templateObj))
				tileTemplate = (ControlTemplate)templateObj;
		}

        public void AddTile(ContentView component, double height, double ypos)
		{
			ContentView contentView = new ContentView();
            contentView.Padding = new Thickness(0, 0, 0, Device.OnPlatform(4, 3, 3));

			// With proportional flags, AbsoluteLayout places Y at ypos*(parentHeight -
			// tileHeight), so dividing by 1 - height makes ypos the top edge as a fraction of the
			// parent. Example: height 0.25 and ypos 0.5 give 0.5/0.75 = 0.667, and 0.667*(H -
			// 0.25H) = 0.5H. Values 0 and 1 already mean top and bottom, so they are left as they
			// are.
			if(ypos > 0 && ypos < 1)
				ypos /= 1 - height;


			AbsoluteLayout.SetLayoutBounds(contentView, new Rectangle(0, ypos, 1, height));
			AbsoluteLayout.SetLayoutFlags(contentView, AbsoluteLayoutFlags.All);

			component.ControlTemplate = tileTemplate;
			contentView.Content = component;

			tiles.Add(component);

			// In this overload WillShow comes before the frame joins the layout, and TileAttached
			// comes before DidShow.
			if(IsShowing && component is IPageLifecycle)
				((IPageLifecycle)component).WillShow();

			MainContent.Children.Add(contentView);

			if(component is ITile)
				((ITile)component).TileAttached(this);

			if(IsShowing && component is IPageLifecycle)
				((IPageLifecycle)component).DidShow();
		}

        /// <summary>
        /// Does nothing if the component has no frame, for example if it was never added with
        /// AddTile.
        /// </summary>
        public void UpdateTile(ContentView component, double height, double ypos)
		{
			var contentView = GetTileFrame(component);
			if(contentView != null)
			{
				if(ypos > 0 && ypos < 1)
					ypos /= 1 - height;

				AbsoluteLayout.SetLayoutBounds(contentView, new Rectangle(0, ypos, 1, height));
			}
		}

		/// <summary>
		/// Center fills the area and Top takes the upper half. Both use SizeProportional, so their
		/// position is absolute (0,0). Bottom uses All, so y=1 places its half at the bottom edge.
		/// </summary>
		public void AddTile(ContentView component, TilePosition pos)
		{
			int position = -1;
			ContentView contentView = new ContentView();
            contentView.Padding = new Thickness(0, 0, 0, Device.OnPlatform(4, 3, 3));

			if(pos == TilePosition.Center)
			{
				position = 0;

				AbsoluteLayout.SetLayoutBounds(contentView, new Rectangle(0, 0, 1, 1));
				AbsoluteLayout.SetLayoutFlags(contentView, AbsoluteLayoutFlags.SizeProportional);
			}
			else if(pos == TilePosition.Top)
			{
				position = 0;

				AbsoluteLayout.SetLayoutBounds(contentView, new Rectangle(0, 0, 1, 0.5));
				AbsoluteLayout.SetLayoutFlags(contentView, AbsoluteLayoutFlags.SizeProportional);
			}
			else if(pos == TilePosition.Bottom)
			{
				position = 1;

				AbsoluteLayout.SetLayoutBounds(contentView, new Rectangle(0, 1, 1, 0.5));
				AbsoluteLayout.SetLayoutFlags(contentView, AbsoluteLayoutFlags.All);
			}

			component.ControlTemplate = tileTemplate;
			contentView.Content = component;

			// Positions 0 and 1 first fill a null slot left by a replacing RemoveTile. If pos
			// matches none of the three cases, position stays -1, no bounds are set and the tile
			// is appended.
			if(position != -1 && position < tiles.Count && tiles[position] == null)
				tiles[position] = component;
			else
				tiles.Add(component);

			MainContent.Children.Add(contentView);

			// In this overload the tile is attached and already in the layout before it gets
			// WillShow and DidShow.
			if(component is ITile)
				((ITile)component).TileAttached(this);

			if(IsShowing && component is IPageLifecycle)
				((IPageLifecycle)component).WillShow();

			if(IsShowing && component is IPageLifecycle)
				((IPageLifecycle)component).DidShow();
		}

		/// <summary>
		/// Hide callbacks run only while the page is showing. Then the frame leaves the layout, and
		/// TileDetached and DidRemove follow. With replace the slot is kept as null, so the indexes
		/// of later tiles do not shift.
		/// </summary>
		protected void RemoveTile(View tile, bool replace = false)
		{
			if(tiles.Contains(tile))
			{
				int pos = tiles.IndexOf(tile);

				if(IsShowing && tile is IPageLifecycle)
					((IPageLifecycle)tile).WillHide();

				if(IsShowing && tile is IPageLifecycle)
					((IPageLifecycle)tile).DidHide();

				MainContent.Children.Remove(GetTileFrame(tile));

				if(replace)
					tiles[pos] = null;
				else
					tiles.Remove(tile);
				
				if(tile is ITile)
					((ITile)tile).TileDetached(this);

				if(tile is IPageRemoved)
					((IPageRemoved)tile).DidRemove();
			}
		}

		/// <summary>
		/// Adds the view directly to MainContent with no frame. It zeroes the padding of
		/// MainContent's parent, which must be a Layout&lt;View&gt; or the cast throws.
		/// </summary>
		public void SetContent(View view)
		{
			AbsoluteLayout.SetLayoutBounds(view, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(view, AbsoluteLayoutFlags.SizeProportional);

			((Layout<View>)MainContent.Parent).Padding = new Thickness(0, 0, 0, 0);

			tiles.Add(view);

			if(view is ITile)
				((ITile)view).TileAttached(this);

			if(IsShowing && view is IPageLifecycle)
				((IPageLifecycle)view).WillShow();

			MainContent.Children.Add(view);

			if(IsShowing && view is IPageLifecycle)
				((IPageLifecycle)view).DidShow();
		}

		/// <summary>
		/// Climbs from the tile toward the page. Only a ContentView whose Content is the tile
		/// itself matches, so in practice this is the direct frame. Returns null once a Page or
		/// MainContent is reached, as for views added with SetContent.
		/// </summary>
		protected ContentView GetTileFrame(View tile)
		{
			Element root = tile;

			while(!(root is Page) && root != MainContent)
			{
				if(root is ContentView && (root as ContentView).Content == tile)
				{
					return (root as ContentView);
				}
				root = root.Parent;
			}

			return null;
		}

		protected override void OnAppearing()
		{
			Logger.T(TAG, "OnAppearing: " + Title);

			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			Logger.T(TAG, "OnDisappearing: " + Title);

			base.OnDisappearing();
		}

		public virtual void WillShow()
		{
			Logger.T(TAG, "WillShow: " + Title);

			pageState = PageLifecyleState.WillShow;

			// Iterates a snapshot so tile callbacks can add or remove tiles without breaking the
			// enumeration.
			foreach(var tile in tiles.ToArray())
			{
				if(tile is IPageLifecycle)
					((IPageLifecycle)tile).WillShow();
			}
		}

		public virtual void DidShow()
		{
			// Repeat calls while already Showing do nothing, so the drawer is not added twice and
			// tiles are not notified twice.
			if(pageState != PageLifecyleState.Showing)
			{
				Logger.T(TAG, "DidShow: " + Title);

				pageState = PageLifecyleState.Showing;

				((App)Application.Current).SideMenu.AddDrawer(this);

				foreach(var tile in tiles.ToArray())
				{
					if(tile is IPageLifecycle)
						((IPageLifecycle)tile).DidShow();
				}
			}
		}

		public virtual void WillHide()
		{
			Logger.T(TAG, "WillHide: " + Title);

			pageState = PageLifecyleState.WillHide;

			foreach(var tile in tiles.ToArray())
			{
				if(tile is IPageLifecycle)
					((IPageLifecycle)tile).WillHide();
			}
		}

		public virtual void DidHide()
		{
			Logger.T(TAG, "DidHide: " + Title);

			pageState = PageLifecyleState.Hidden;

			foreach(var tile in tiles.ToArray())
			{
				if(tile is IPageLifecycle)
					((IPageLifecycle)tile).DidHide();
			}
		}

		public virtual void DidRemove()
		{
			Logger.T(TAG, "DidRemove: " + Title);
			pageState = PageLifecyleState.Removed;

			// Disposes the menu bar's view model before clearing it. The cast assumes any binding
			// context there is a MenuBarViewModel.
			if(MenuBar.BindingContext != null)
			{
				((MenuBarViewModel)MenuBar.BindingContext).Dispose();
				MenuBar.BindingContext = null;
			}
			ActionBar.BindingContext = null;

			foreach(var tile in tiles.ToArray())
			{
				if(tile is IPageRemoved)
				{
					// The "?? tile" fallback removes views added by SetContent, which sit in
					// MainContent without a frame. Tiles that do not implement IPageRemoved stay
					// in the layout, even though the list is cleared below.
					MainContent.Children.Remove(GetTileFrame(tile) ?? tile);
					((IPageRemoved)tile).DidRemove();
				}
			}

			tiles.Clear();
		}

		// ON TOP
		public bool IsOnTopVisible { get; private set; }

		/// <summary>
		/// Adds the view only when pageContent holds just its base child. RemoveOnTop likewise acts
		/// only when there are exactly two children.
		/// </summary>
		public virtual void ShowOnTop(View view, Rectangle layoutBounds, AbsoluteLayoutFlags layoutFlags = AbsoluteLayoutFlags.PositionProportional)
		{
			if(pageContent.Children.Count > 1)
				return;

			AbsoluteLayout.SetLayoutBounds(view, layoutBounds);
			AbsoluteLayout.SetLayoutFlags(view, layoutFlags);

			pageContent.Children.Add(view);

			IsOnTopVisible = true;
		}

		public virtual void RemoveOnTop()
		{
			if(pageContent.Children.Count != 2)
				return;

			pageContent.Children.RemoveAt(1);

			IsOnTopVisible = false;
		}

		// OVERLAY
		public bool IsOverlayVisible { get; private set; }

		public virtual void ShowOverlay(View view, Color maskColor, double maskOpacity = 1)
		{
			// A null view still gets a mask, with empty bounds passed for the missing view.
			if(view == null)
				ShowOverlay(view, Rectangle.Zero, AbsoluteLayoutFlags.None, maskColor, maskOpacity);
			else
				ShowOverlay(view, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All, maskColor, maskOpacity);
		}

		public void ShowOverlay(View view)
		{
			// PositionProportional with absolute size gives a 64x64 view centred across the width
			// and at 30% of the height.
			ShowOverlay(view, new Rectangle(0.5, 0.3, 64, 64));
		}

		public void ShowOverlay(View view, Rectangle layoutBounds, AbsoluteLayoutFlags layoutFlags = AbsoluteLayoutFlags.PositionProportional)
		{
			ShowOverlay(view, layoutBounds, layoutFlags, Color.Transparent);
		}

		public void ShowOverlay(View view, Rectangle layoutBounds, AbsoluteLayoutFlags layoutFlags, Color maskColor)
		{
			ShowOverlay(view, layoutBounds, layoutFlags, maskColor, 1);
		}

		public virtual void ShowOverlay(View view, Rectangle layoutBounds, AbsoluteLayoutFlags layoutFlags, Color maskColor, double maskOpacity, Action<View> tappedCallback = null)
		{
			if(IsOverlayVisible)
				return;

			// An on-top view would occupy child 1, and HideOverlay expects the mask there.
			if(IsOnTopVisible)
				RemoveOnTop();

			var p = Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
			// Carousel sliding and side-menu gestures are turned off while the overlay shows, and
			// HideOverlay turns them back on.
			if(p is CarouselPageEx)
				((CarouselPageEx)p).DisableSliding();

			((App)Application.Current).SideMenu.IsGestureEnabled = false;

			var mask = new BoxView { Color = maskColor, Opacity = maskOpacity };
			if(tappedCallback != null)
				mask.GestureRecognizers.Add(new TapGestureRecognizer(tappedCallback));
			// A fade runs only when maskOpacity is strictly between 0 and 1 and the view is
			// visible. The mask starts at 0 and fades to maskOpacity. Example: maskOpacity 0.5 and
			// view opacity 1 fade the mask 0→0.5 in the default 250 ms and the view 0→1 in 500 ms.
			if(view != null && maskOpacity != 0 && maskOpacity != 1 && view.Opacity != 0)
				mask.Opacity = 0;

			AbsoluteLayout.SetLayoutBounds(mask, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(mask, AbsoluteLayoutFlags.All);

			pageContent.Children.Add(mask);

			var opacity = 0.0;

			if(view != null)
			{
				if(maskOpacity != 0 && maskOpacity != 1)
				{
					opacity = view.Opacity;
					view.Opacity = 0;
				}

				AbsoluteLayout.SetLayoutBounds(view, layoutBounds);
				AbsoluteLayout.SetLayoutFlags(view, layoutFlags);

				pageContent.Children.Add(view);
			}

			// opacity is nonzero only when a view was given with nonzero opacity. The fade is not
			// awaited, so the method returns while it runs.
			if(opacity != 0 && maskOpacity != 0 && maskOpacity != 1)
				Task.WhenAll(mask.FadeTo(maskOpacity), view.FadeTo(opacity, 500));

			IsOverlayVisible = true;
		}

		public virtual async Task HideOverlay(bool anim = false)
		{
			if(!IsOverlayVisible)
				return;

			if(anim)
			{
				// Relies on the layering set up by ShowOverlay: index 1 is the mask and index 2 is
				// the optional view.
				if(pageContent.Children.Count > 2)
					await Task.WhenAll(pageContent.Children[2].FadeTo(0), pageContent.Children[1].FadeTo(0));
				else
					await Task.WhenAll(pageContent.Children[1].FadeTo(0));
			}

			// Index 2 is removed first, so the mask stays at index 1 for the next removal.
			if(pageContent.Children.Count > 2)
				pageContent.Children.RemoveAt(2);

			pageContent.Children.RemoveAt(1);

			var p = this.Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
			if(p is CarouselPageEx)
				((CarouselPageEx)p).EnableSliding();

			((App)Application.Current).SideMenu.IsGestureEnabled = true;

			IsOverlayVisible = false;
		}

		/// <summary>
		/// Holds the mask and optional view added to mainContent. While it is non-null, further
		/// MainContentShowOverlay calls are ignored.
		/// </summary>
		View[] mainContentOverlay;

		public void MainContentShowOverlay(View view, Color maskColor, double maskOpacity)
		{
			if(view == null)
				MainContentShowOverlay(view, Rectangle.Zero, AbsoluteLayoutFlags.None, maskColor, maskOpacity);
			else
				MainContentShowOverlay(view, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All, maskColor, maskOpacity);
		}

		public void MainContentShowOverlay(View view, Rectangle layoutBounds, AbsoluteLayoutFlags layoutFlags)
		{
			MainContentShowOverlay(view, layoutBounds, layoutFlags, Color.Transparent, 1);
		}

		public void MainContentShowOverlay(View view, Rectangle layoutBounds, AbsoluteLayoutFlags layoutFlags, Color maskColor, double maskOpacity, Action<View> tappedCallback = null)
		{
			if(mainContentOverlay != null)	
				return;

			var mask = new BoxView { Color = maskColor, Opacity = maskOpacity };
			if(tappedCallback != null)
				mask.GestureRecognizers.Add(new TapGestureRecognizer(tappedCallback));

			if(view != null && maskOpacity != 0 && maskOpacity != 1 && view.Opacity != 0)
				mask.Opacity = 0;

			AbsoluteLayout.SetLayoutBounds(mask, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(mask, AbsoluteLayoutFlags.All);

			mainContent.Children.Add(mask);

			var opacity = 0.0;

			if(view != null)
			{
				mainContentOverlay = new View[] { mask, view };

				if(maskOpacity != 0 && maskOpacity != 1)
				{
					opacity = view.Opacity;
					view.Opacity = 0;
				}

				AbsoluteLayout.SetLayoutBounds(view, layoutBounds);
				AbsoluteLayout.SetLayoutFlags(view, layoutFlags);

				mainContent.Children.Add(view);
			}
			else
				mainContentOverlay = new View[] { mask };

			if(opacity != 0 && maskOpacity != 0 && maskOpacity != 1)
				Task.WhenAll(mask.FadeTo(maskOpacity), view.FadeTo(opacity, 500));
		}

		public void MainContentHideOverlay()
		{
			if(mainContentOverlay != null)
			{
				// Removes the view before its mask, the reverse of the order they were added.
				foreach(var v in mainContentOverlay.Reverse())
					mainContent.Children.Remove(v);

				mainContentOverlay = null;
			}
		}

		/// <summary>
		/// When hide is true it removes whatever is at pageContent index 1; otherwise it adds a
		/// transparent full-size BoxView. Neither branch changes IsOverlayVisible or
		/// IsOnTopVisible.
		/// </summary>
		protected void ExecuteFix(bool hide)
		{
			if(hide)
				pageContent.Children.RemoveAt(1);
			else
			{
				var mask = new BoxView { Color = Color.Transparent };
				AbsoluteLayout.SetLayoutBounds(mask, new Rectangle(0, 0, 1, 1));
				AbsoluteLayout.SetLayoutFlags(mask, AbsoluteLayoutFlags.All);

				pageContent.Children.Add(mask);
			}
		}
	}
}
