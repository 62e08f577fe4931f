/*
 * Builds the settings screen in code: a resource dictionary of platform-specific styles, then a
 * settings TableView with general, account, data and display sections. Three static cell factories
 * shape the rows, and the controls they wrap stay in fields so the rest of the partial class can
 * read and update them. Resources are assigned before any cell is built, and the two keyless
 * styles act as implicit styles for every Label and Entry in this view.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    public partial class SettingsView : ContentView, ITile, IPageRemoved
    {
        TableView tableView;
        Switch CheckDemoMode, CheckKlarText, CheckServerMode, UniquePlusSwitch, HideCurrencySwitch, CheckFullScreen;
        Entry loginField, pwdField, urlField, tokenField;
        Label LabelLogin, LabelPassword, LabelShowPassword, LabelUrl, LabelToken, backendSett, syncTime, currencySett, gastroDayBreakSett, abrevSett, metricSett, languageSett, themeSett;
        StackLayout stackBackend, stackTime, stackCurrency, stackGastroDayBreak, stackAbrev, stackMet, stackLanguage, stackThemes;

        /// <summary>
        /// rowHeight is given only for Android, so the value it yields elsewhere is whatever
        /// OnPlatform returns for an unlisted platform.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();

            var topDownPadding = new Style(typeof(StackLayout));
            topDownPadding.Setters.Add(new Setter
            {
                Property = Xamarin.Forms.Layout.PaddingProperty,
                Value = new OnPlatform<Thickness> { iOS = new Thickness(0, 0, 0, 0), Android = new Thickness(0, 16, 0, 0) }
            });
            topDownPadding.Setters.Add(new Setter
            {
                Property = View.VerticalOptionsProperty,
                Value = new OnPlatform<LayoutOptions> { iOS = LayoutOptions.Center }
            });
            resources.Add("TopDownPadding", topDownPadding);

            var downPadding = new Style(typeof(StackLayout));
            downPadding.Setters.Add(new Setter
            {
                Property = Xamarin.Forms.Layout.PaddingProperty,
                Value = new OnPlatform<Thickness> { iOS = new Thickness(0, 0, 0, 0), Android = new Thickness(0, 0, 0, 8) }
            });
            resources.Add("DownPadding", downPadding);

            var leftRightPadding = new Style(typeof(StackLayout));
            leftRightPadding.Setters.Add(new Setter
            {
                Property = Xamarin.Forms.Layout.PaddingProperty,
                Value = new Thickness(15, 0, 15, 0)
            });
            leftRightPadding.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = new OnPlatform<Color> { Android = AppColor.S000 }
            });
            resources.Add("B_LeftRightPadding", leftRightPadding);

            var stackMargin = new Style(typeof(StackLayout));
            stackMargin.Setters.Add(new Setter
            {
                Property = View.MarginProperty,
                Value = new OnPlatform<Thickness> { Android = new Thickness(0, 0, 0, 0) }
            });
            resources.Add("stackMargin", stackMargin);

            var labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(new Setter
            {
                Property = Label.FontSizeProperty,
                Value = new OnPlatform<double> { iOS = 16d, Android = 14d }
            });
            resources.Add(labelStyle);

            var entryStyle = new Style(typeof(Entry));
            entryStyle.Setters.Add(new Setter
            {
                Property = Entry.FontSizeProperty,
                Value = new OnPlatform<double> { iOS = 16d, Android = 16d }
            });
            resources.Add(entryStyle);

            Resources = resources;

            double rowHeight = new OnPlatform<double> { Android = 48d };

            tableView = new TableView { Intent = TableIntent.Settings };

            // General
            var generalSection = new TableSection();

            CheckDemoMode = new Switch();
            generalSection.Add(CreateSwitchCell(new Label { Text = TranslateText("set_demomode") }, CheckDemoMode, UpdateDemoMode, leftRightPadding));

            stackBackend = new StackLayout();
            backendSett = new Label();
            var backendCell = CreateValueCell(stackBackend, TranslateText("set_labeldatasource"), backendSett, leftRightPadding);
            backendCell.Height = rowHeight;
            generalSection.Add(backendCell);

            tableView.Root.Add(generalSection);

            // Account
            var accountSection = new TableSection();

            LabelLogin = new Label { Text = TranslateText("set_labelogin") };
            loginField = CreateEntry();
            accountSection.Add(CreateEntryCell(LabelLogin, loginField, leftRightPadding, topDownPadding));

            LabelPassword = new Label { Text = TranslateText("set_labelpwd"), HorizontalTextAlignment = TextAlignment.Start };
            pwdField = CreateEntry();
            pwdField.IsPassword = true;
            accountSection.Add(CreateEntryCell(LabelPassword, pwdField, leftRightPadding, topDownPadding));

            LabelShowPassword = new Label { Text = TranslateText("set_textclear") };
            CheckKlarText = new Switch();
            accountSection.Add(CreateSwitchCell(LabelShowPassword, CheckKlarText, ShowPassword, leftRightPadding));

            CheckServerMode = new Switch();
            accountSection.Add(CreateSwitchCell(new Label { Text = TranslateText("set_demosrv") }, CheckServerMode, UpdateSwitchAction, leftRightPadding));

            LabelUrl = new Label { Text = "Server Url" };
            urlField = CreateEntry();
            accountSection.Add(CreateEntryCell(LabelUrl, urlField, leftRightPadding, topDownPadding));

            LabelToken = new Label { Text = "Api Token" };
            tokenField = CreateEntry();
            accountSection.Add(CreateEntryCell(LabelToken, tokenField, leftRightPadding, topDownPadding));

            stackTime = new StackLayout();
            syncTime = new Label();
            var syncCell = CreateValueCell(stackTime, TranslateText("set_labelsync"), syncTime, leftRightPadding);
            syncTime.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            accountSection.Add(syncCell);

            tableView.Root.Add(accountSection);

            // Data
            var dataSection = new TableSection();

            stackCurrency = new StackLayout();
            currencySett = new Label();
            var currencyCell = CreateValueCell(stackCurrency, TranslateText("set_labelcurrency"), currencySett, leftRightPadding);
            currencyCell.Height = rowHeight;
            dataSection.Add(currencyCell);

            stackGastroDayBreak = new StackLayout();
            gastroDayBreakSett = new Label();
            var dayBreakCell = CreateValueCell(stackGastroDayBreak, TranslateText("set_gastrodaybreak"), gastroDayBreakSett, leftRightPadding);
            dayBreakCell.Height = rowHeight;
            dataSection.Add(dayBreakCell);

            UniquePlusSwitch = new Switch();
            dataSection.Add(CreateSwitchCell(new Label { Text = TranslateText("set_sitesuniqueplunumbers") }, UniquePlusSwitch, UpdateSwitchAction, leftRightPadding));

            HideCurrencySwitch = new Switch();
            dataSection.Add(CreateSwitchCell(new Label { Text = TranslateText("set_hidecurrency") }, HideCurrencySwitch, UpdateSwitchAction, leftRightPadding));

            stackAbrev = new StackLayout();
            abrevSett = new Label();
            dataSection.Add(CreateValueCell(stackAbrev, TranslateText("set_labelabreviation"), abrevSett, leftRightPadding));

            stackMet = new StackLayout();
            metricSett = new Label();
            dataSection.Add(CreateValueCell(stackMet, TranslateText("set_labelunit"), metricSett, leftRightPadding));

            tableView.Root.Add(dataSection);

            // Display
            var displaySection = new TableSection();

            stackLanguage = new StackLayout();
            languageSett = new Label();
            var languageCell = CreateValueCell(stackLanguage, TranslateText("set_language"), languageSett, leftRightPadding);
            languageCell.Height = rowHeight;
            displaySection.Add(languageCell);

            CheckFullScreen = new Switch();
            displaySection.Add(CreateSwitchCell(new Label { Text = TranslateText("set_fullscreen") }, CheckFullScreen, UpdateSwitchAction, leftRightPadding));

            stackThemes = new StackLayout();
            themeSett = new Label();
            var themeCell = CreateValueCell(stackThemes, "Theme", themeSett, leftRightPadding);
            themeCell.Height = rowHeight;
            displaySection.Add(themeCell);

            tableView.Root.Add(displaySection);

            Content = tableView;
        }

        private static string TranslateText(string key)
        {
            // Uses the localization markup extension outside XAML by calling ProvideValue directly
            // with no service provider and casting the result to string.
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        private Entry CreateEntry()
        {
            var entry = new Entry
            {
                Keyboard = Keyboard.Plain,
                Margin = new OnPlatform<Thickness>
                {
                    iOS = new Thickness(0, 5, 0, 5),
                    Android = new Thickness(0, -10, 0, 0),
                    WinPhone = new Thickness(0, 0, 0, 0)
                },
                HorizontalOptions = new OnPlatform<LayoutOptions> { iOS = LayoutOptions.FillAndExpand, Android = LayoutOptions.Fill },
                VerticalOptions = new OnPlatform<LayoutOptions> { Android = LayoutOptions.FillAndExpand },
                HorizontalTextAlignment = new OnPlatform<TextAlignment> { iOS = TextAlignment.End, Android = TextAlignment.Start }
            };
            // Every entry made here shares this one handler, so edits to login, password, URL or
            // token all raise UpdateTextAction.
            entry.TextChanged += UpdateTextAction;
            return entry;
        }

        private static ViewCell CreateEntryCell(Label label, Entry entry, Style leftRightPadding, Style topDownPadding)
        {
            label.LineBreakMode = LineBreakMode.NoWrap;
            label.VerticalTextAlignment = TextAlignment.Center;

            // The label gets its own stack so the TopDownPadding style can pad it apart from the
            // row.
            var labelStack = new StackLayout { Style = topDownPadding };
            labelStack.Children.Add(label);

            // Label and entry sit side by side on iOS but stack vertically on Android, which is
            // why the Android cell is 72 high rather than 48.
            var row = new StackLayout
            {
                Style = leftRightPadding,
                Orientation = new OnPlatform<StackOrientation> { iOS = StackOrientation.Horizontal, Android = StackOrientation.Vertical }
            };
            row.Children.Add(labelStack);
            row.Children.Add(entry);

            return new ViewCell { Height = new OnPlatform<double> { Android = 72d }, View = row };
        }

        private static ViewCell CreateSwitchCell(Label label, Switch toggle, EventHandler<ToggledEventArgs> toggled, Style leftRightPadding)
        {
            label.HorizontalOptions = LayoutOptions.StartAndExpand;
            label.VerticalTextAlignment = TextAlignment.Center;

            toggle.HorizontalOptions = LayoutOptions.End;
            // UpdateSwitchAction is passed for four of the six switches, so they all raise the
            // same handler.
            toggle.Toggled += toggled;
            toggle.VerticalOptions = LayoutOptions.Center;

            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Style = leftRightPadding };
            row.Children.Add(label);
            row.Children.Add(toggle);

            return new ViewCell { Height = new OnPlatform<double> { Android = 48d }, View = row };
        }

        private static ViewCell CreateValueCell(StackLayout row, string title, Label value, Style leftRightPadding)
        {
            // The caller's stack, held in a field, becomes the row itself, so title and value stay
            // reachable through that field.
            row.Orientation = StackOrientation.Horizontal;
            row.Style = leftRightPadding;

            // FillAndExpand lets the title take the spare width and pushes the value label to the
            // row's end.
            row.Children.Add(new Label
            {
                Text = title,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            });

            value.HorizontalTextAlignment = TextAlignment.Start;
            value.VerticalTextAlignment = TextAlignment.Center;
            value.Margin = new Thickness(0, 0, 0, 5);
            row.Children.Add(value);

            return new ViewCell { View = row };
        }
    }
}
