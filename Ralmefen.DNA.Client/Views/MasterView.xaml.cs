using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
#if MASTERVIEW_AUTHCODE_TIMER
using PCLCrypto;
using Ralmefen.DNA.Client.ViewModels;
using Ralmefen.DNA.Base.Services.Authentication;
#endif
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Client.Converters;
using Ralmefen.DNA.Client.Extensions;


namespace Ralmefen.DNA.Client.Views
{
    public partial class MasterView : ContentPage
    {
        ListView MasterListView;

        public MasterView(MasterViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }

        /// <summary>
        /// The shell starts with a loading placeholder as Detail; the first appearance of the menu
        /// after a shell is built lets the view model choose the first real page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!BasePlatformService.NavigationChecked && BindingContext is MasterViewModel masterViewModel)
            {
                BasePlatformService.NavigationChecked = true;
                masterViewModel.CheckMasterNavigation();
            }
        }

#if MASTERVIEW_AUTHCODE_TIMER
        // Left out of the build: this timer and auth-code block uses types found nowhere in the
        // project (AppCenterService, ICrypto, Duration, ViewModelBase, AccountItem.DnaKey ...).
        /// <summary>
        /// Created in the constructor and again in OnAppearing after CloseAuthCodeUpdateTimer has
        /// nulled it, so each time the page appears it runs a fresh one-second timer.
        /// </summary>
        Timer authCodeUpdateTimer;
        bool refreshTimeZone;
        AppCenterService analytics;

        public MasterView()
        {
            InitializeComponent();
            analytics = AppCenterService.GetInstance();
            authCodeUpdateTimer = new Timer()
            {
                Enabled = ViewModelBase.PageInFocus,
                AutoReset = true,
                Interval = 1000
            };
            authCodeUpdateTimer.Elapsed += AuthCodeUpdateTimer_Elapsed;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (authCodeUpdateTimer == null)
            {
                authCodeUpdateTimer = new Timer() { AutoReset = true, Interval = 1000 };
                authCodeUpdateTimer.Elapsed += AuthCodeUpdateTimer_Elapsed;
            }
            authCodeUpdateTimer.Enabled = true;
            authCodeUpdateTimer.Start();
            // Arms one extra QueueSyncGuid on the next thirty-second reload in the timer handler.
            refreshTimeZone = true;
            if (BindingContext is MasterViewModel masterViewModel)
            {
                // The flag is set before the sync and load calls, and OnDisappearing clears it
                // before stopping the timer.
                masterViewModel.CurrentlyLoaded = true;
                masterViewModel.QueueSyncGuid();
                masterViewModel.LoadDnaAuthCode();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (BindingContext is MasterViewModel masterViewModel)
            {
                masterViewModel.CurrentlyLoaded = false;
            }
            CloseAuthCodeUpdateTimer();
        }

        /// <summary>
        /// Runs on a System.Timers thread pool thread, not the UI thread, once per second while the
        /// page is shown.
        /// </summary>
        void AuthCodeUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ICrypto.ExternalTimeTick();
            // The code reloads only on the tick where Duration.TimeSeconds equals 30, so codes
            // refresh once per thirty-second window rather than every second.
            if (Duration.TimeSeconds == 30) 
            {
                if (BindingContext is MasterViewModel masterViewModel)
                {
                    // The sync is queued on the first reload after OnAppearing, then the flag is
                    // cleared so later windows only reload the code.
                    if (refreshTimeZone)
                    {
                        masterViewModel.QueueSyncGuid();
                        refreshTimeZone = false;
                    }
                    masterViewModel.LoadDnaAuthCode();
                }
            }
        }

        void CloseAuthCodeUpdateTimer()
        {
            if (authCodeUpdateTimer != null)
            {
                // The timer is closed and nulled only when it is both enabled and auto-resetting;
                // otherwise it stays and OnAppearing reuses it.
                if (authCodeUpdateTimer.Enabled == true && authCodeUpdateTimer.AutoReset == true)
                {
                    authCodeUpdateTimer.Close();
                    authCodeUpdateTimer = null;
                }
            }
        }

        #region EventHandling

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and the cast gives null for that
            // case, so the check below handles it.
            var selectedAccount = (AccountItem)e.SelectedItem;
            if (selectedAccount != null)
            {
                if (selectedAccount.AuthenticatorType == Common.AuthenticatorType.DNA)
                {
                    selectedAccount.DnaAuthCode = MasterViewModel.GetDnaAuthCode(selectedAccount.DnaKey);
                    analytics.TrackCode(AnalyticsService.TrackLevel.Verbose, "ListView_ItemSelected", "MiningAddress");
                }
            }
        }
        #endregion
#endif

        #region Layout

        /// <summary>
        /// The layout is built in code: the account list fills the star row across both columns,
        /// and rows 1 and 2 hold the guide and about entries.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Ralmefen Authenticator";
            BackgroundColor = Resource<Color>("DrawerBackgroundColor");
            if (Device.RuntimePlatform == Device.iOS)
            {
                Icon = (FileImageSource)(string)PlatformImage("ic_menu_black");
            }
            Resources.Add("MarkerColorConverter", new DefaultMarkerColorConverter());

            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = 50 },
                    new RowDefinition { Height = 50 },
                    new RowDefinition { Height = 10 }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 55 },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            MasterListView = new ListView
            {
                StyleId = "MasterListView",
                BackgroundColor = Resource<Color>("DrawerBackgroundColor"),
                RowHeight = 70,
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalScrollBarVisibility = Device.RuntimePlatform == Device.WPF ? ScrollBarVisibility.Never : ScrollBarVisibility.Default
            };
            Grid.SetColumnSpan(MasterListView, 2);
            // A tapped account goes to the view model, which navigates to it.
            MasterListView.SetBinding(ListView.SelectedItemProperty, "SelectedItem");
            // The list's own selection is cleared after each tap (the view model ignores null), so
            // the same entry can be tapped again.
            MasterListView.ItemTapped += (sender, e) => MasterListView.SelectedItem = null;
            MasterListView.SetBinding(ListView.ItemsSourceProperty, "AccountList");
            var templateLoader = new AccountTemplateLoader { root = this };
            var accountTemplate = new DataTemplate(templateLoader.LoadDataTemplate);
            templateLoader.parentValues = new object[] { accountTemplate, MasterListView, grid, this };
            MasterListView.ItemTemplate = accountTemplate;
            grid.Children.Add(MasterListView);

            grid.Children.Add(MenuBox("ViewDNAGuideCommand", 1));
            grid.Children.Add(MenuImage("ic_app_guide_black", 1));
            grid.Children.Add(MenuLabel("tutorials", "ViewDNAGuideCommand", 1));

            grid.Children.Add(MenuBox("ViewAboutDNACommand", 2));
            grid.Children.Add(MenuImage("ic_about_black", 2));
            grid.Children.Add(MenuLabel("about_dna", "ViewAboutDNACommand", 2));

            Content = grid;
        }

        /// <summary>
        /// Throws if the key is missing or the stored value is not a T.
        /// </summary>
        static T Resource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        static object PlatformImage(string fileName)
        {
            return ((IMarkupExtension)new PlatformImageExtension { FileName = fileName }).ProvideValue(null);
        }

        static TapGestureRecognizer CommandTap(string commandPath)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            return tap;
        }

        /// <summary>
        /// The box spans both columns so a tap anywhere on the row, not just on the label, runs the
        /// bound command.
        /// </summary>
        static BoxView MenuBox(string commandPath, int row)
        {
            var box = new BoxView();
            Grid.SetRow(box, row);
            Grid.SetColumnSpan(box, 2);
            box.GestureRecognizers.Add(CommandTap(commandPath));
            return box;
        }

        static Image MenuImage(string fileName, int row)
        {
            var image = new Image
            {
                Aspect = Aspect.AspectFill,
                HeightRequest = 24,
                WidthRequest = 24,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = (ImageSource)(string)PlatformImage(fileName)
            };
            Grid.SetRow(image, row);
            return image;
        }

        static Label MenuLabel(string textKey, string commandPath, int row)
        {
            var label = new Label
            {
                FontSize = Resource<OnPlatform<double>>("DnaSmallSize"),
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = (string)((IMarkupExtension)new TextProviderExtension { Key = textKey }).ProvideValue(null),
                TextColor = Resource<Color>("AppTextColor"),
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 1);
            label.GestureRecognizers.Add(CommandTap(commandPath));
            return label;
        }

        #endregion

    }
}
