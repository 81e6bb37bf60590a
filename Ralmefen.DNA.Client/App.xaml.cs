using System;
using Autofac;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Resources;
using Ralmefen.DNA.Client.Services;
using Ralmefen.DNA.Client.Views;
using Ralmefen.DNA.Common.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client
{
    /// <summary>
    /// The Forms application. The platform head registers its own services, builds the container
    /// through AppNavigation.RegisterServices and hands it in here.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        private readonly IContainer _container;

        /// <summary>
        /// 1 selects the dark theme; any other value the light one. Set by the head before the
        /// App is created.
        /// </summary>
        public static int ThemeId { get; set; }

        public App(IContainer container)
        {
            InitializeComponent();
            _container = container;

            // Every page reads its colours and sizes from here. The dark dictionary refers to
            // keys of the main one, so it can only be built after the main one is merged.
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            if (ThemeId == 1)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryDark.SharedInstanse);
            }

            MainPage = new LoadingDetailView();
        }

        /// <summary>
        /// Loads the stored policy, then opens the first screen: the
        /// tutorials on first run (no app login set up), else the unlock screen, which opens the
        /// app directly when no PIN is set.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();

            var platformService = _container.Resolve<IPlatformService>();
            var localDatabaseService = _container.Resolve<ILocalDatabaseService>();
            platformService.ActivePolicy = PolicyHelper.GetMergePolicyWithSkipingForAccountId(await localDatabaseService.GetPolicyItems(), Guid.Empty);
            // Built once so the logon requests of the accounts' channels reach the app.
            _container.Resolve<IWssNotificationCollection>();
            var loginType = await localDatabaseService.GetKeyValueAsync("app_login_type_key");
            await AppNavigation.NavigateToAsync(loginType?.Value == null ? typeof(TutorialsViewModel) : typeof(LoginAppViewModel));
        }
    }
}
