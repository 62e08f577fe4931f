/*
 * Shows a sales prognosis screen built around a single PrognosesTile placed in the centre, opening
 * on the gastro "today" taken from the app settings. On the first WillShow, while the page is
 * still in its Init state, the menu bar and the three-button action bar are built. The first
 * DidShow also lays a busy indicator over the page. Selecting a date or pressing refresh passes
 * the stored date to the tile's Refresh, which it reads back as Tiles[0].
 */
namespace ManagerAPP.Prognoses;

using System;
using System.Collections.Generic;
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler.Languages;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;

public class PrognosesPage : BasePage
{
    /// <summary>
    /// The numeric ids handed to each ActionButtonModel, cast to int.
    /// </summary>
    private enum ActionIdE
    {
        BACK = 0,
        TIME_SELECT = 1,
        REFRESH = 2,
    }

    private App                 app;
    private CompanyMenuBarViewModel? menuBarViewModel;
    private List<ActionButtonModel>? actions;
    /// <summary>
    /// Makes sure the busy overlay in DidShow is added only once for each page instance.
    /// </summary>
    private bool                firstStart = true;
    /// <summary>
    /// The date the tile currently shows. The constructor overwrites DateTime.Today with
    /// GastroToday, and SetDateResult compares against it to skip reloading an unchanged date.
    /// </summary>
    private DateTime            date = DateTime.Today;


    public PrognosesPage() : base("PrognosesPage")
    {
        this.app = (App)Application.Current;
        this.date = this.app.AppSettings.GastroToday;
        this.AddTile(new PrognosesTile(), TilePosition.Center);
    }

    public override void WillShow()
    {
        // The bars are built only while the page is still in Init, so showing the page again does
        // not add the action buttons a second time.
        if (this.PageState == PageLifecyleState.Init) {
            base.WillShow();
            this.InitMenuBar();
            this.InitActionBar();
            this.ActionBar.IsVisible = true;
        }
        else {
            base.WillShow();
        }
    }

    public override void DidShow()
    {
        base.DidShow();

        if (this.firstStart) {
            this.firstStart = false;
            this.ShowOverlay(
                new SfBusyIndicator {
                    TextColor  = AppColor.TINT,
                    Duration   = 5,
                    AnimationType = AnimationTypes.Metro,
                    ViewBoxHeight = Device.OnPlatform(64, 32, 64),
                    ViewBoxWidth  = Device.OnPlatform(64, 32, 64),
                },
                new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional,
                Color.Transparent
            );
        }
    }

    private void InitMenuBar()
    {
        // Disposes any previous view model before replacing it, so a rebuild does not leave the
        // old one undisposed.
        this.menuBarViewModel?.Dispose();
        this.menuBarViewModel = new CompanyMenuBarViewModel("????????", this.app.AppSettings.SelectedSite);
        this.MenuBar.BindingContext = this.menuBarViewModel;
    }

    private void InitActionBar()
    {
        this.actions =
            new List<ActionButtonModel> {
                new ActionButtonModel((int)ActionIdE.BACK, AppResources.action_home,
                       ImageSource.FromFile("action_back.png"), this.ShowPreviousPage),
                new ActionButtonModel((int)ActionIdE.TIME_SELECT, Localize.GetString("action_timeperiod"),
                       ImageSource.FromFile("action_select_time_period.png"), this.SelectDate,
                       ImageSource.FromFile("action_select_time_period_disabled.png")),
                new ActionButtonModel((int)ActionIdE.REFRESH, Localize.GetString("action_refresh"),
                       ImageSource.FromFile("action_refresh.png"), this.Refresh,
                       ImageSource.FromFile("action_refresh_disabled.png"))
            };

        this.ActionBar.AddActionButtons(this.actions);
    }

    private void ShowPreviousPage(ActionButtonModel action)
    {
        this.Navigation.PopModalAsync();
    }

    private void SelectDate(ActionButtonModel action)
    {
        // Disables the button while the prompt is open so a second prompt cannot be started.
        // SetDateResult enables it again whatever the result.
        action.IsEnabled = false;
        UserDialogs.Instance.DatePrompt(new DatePromptConfig {
            MaximumDate = this.app.AppSettings.GastroToday,
            OnAction = (result) => this.SetDateResult(result, action),
            OkText = Localize.GetString("ok"),
            CancelText = Localize.GetString("cancel"),
            IsCancellable = true,
        });
    }

    private void SetDateResult(DatePromptResult result, ActionButtonModel action)
    {
        // Ignores a cancelled prompt, leaving the date and the tile unchanged.
        if (result.Ok) {
            // Comparing only the date part means picking the same day again does not reload the
            // tile.
            if (date != result.SelectedDate.Date) {
                date = result.SelectedDate.Date;
                (Tiles[0] as PrognosesTile)!.Refresh(date);
            }
        }
        action.IsEnabled = true;
    }
    /// <summary>
    /// Reloads the tile for the date already chosen, without changing it.
    /// </summary>
    private void Refresh(ActionButtonModel action)
    {
        (Tiles[0] as PrognosesTile)!.Refresh(date);
    }
}
