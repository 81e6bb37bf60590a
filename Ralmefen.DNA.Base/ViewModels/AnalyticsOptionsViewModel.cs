/*
 * Holds the analytics and crash-report choices in an AnalyticsSettings object that the two bool
 * properties wrap, each raising its own change notification. ReloadOptions fills them from the
 * key-value store, and SaveOptionsAsync writes both back as bool.ToString text, then hides the
 * dialog.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// The analytics and crash-report consent shown by registration and settings. The choice is
    /// kept in the key-value store; "analytics_enabled" being absent means nobody has chosen yet.
    /// </summary>
    public class AnalyticsOptionsViewModel : BaseViewModel
    {
        private const string AnalyticsKey = "analytics_enabled";
        private const string CrashlyticsKey = "crashlytics_enabled";
        private readonly ILocalDatabaseService _localDatabaseService;
        private bool _showAnalyticsDialog;

        public AnalyticsSettings AnalyticsSettings { get; private set; }

        public bool AnalyticsEnabled
        {
            get => AnalyticsSettings.AnalyticsEnabled;
            // The value lives on AnalyticsSettings rather than a backing field, so SetProperty
            // cannot be used and the change is raised by hand under this property's name.
            set { AnalyticsSettings.AnalyticsEnabled = value; OnPropertyChanged(nameof(AnalyticsEnabled)); }
        }

        public bool CrashlyticsEnabled
        {
            get => AnalyticsSettings.CrashlyticsEnabled;
            set { AnalyticsSettings.CrashlyticsEnabled = value; OnPropertyChanged(nameof(CrashlyticsEnabled)); }
        }

        public bool ShowAnalyticsDialog
        {
            get => _showAnalyticsDialog;
            set => SetProperty(ref _showAnalyticsDialog, value);
        }

        public ICommand SaveOptionsCommand { get; private set; }

        public AnalyticsOptionsViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, ILocalDatabaseService localDatabaseService)
            : base(loggerService, appStyles, platformService, "AnalyticsOptionsVM")
        {
            _localDatabaseService = localDatabaseService;
            AnalyticsSettings = new AnalyticsSettings();
            SaveOptionsCommand = new ActionCommand(async () => await SaveOptionsAsync());
        }

        /// <summary>
        /// Reads the stored choice; a value never stored reads as off.
        /// </summary>
        public async void ReloadOptions()
        {
            var analytics = await _localDatabaseService.GetKeyValueAsync(AnalyticsKey).ConfigureAwait(true);
            var crashlytics = await _localDatabaseService.GetKeyValueAsync(CrashlyticsKey).ConfigureAwait(true);
            // Compares with bool.TrueString ("True"), the text bool.ToString gives in
            // SaveOptionsAsync; a missing entry yields null and thus false, as does any other
            // text.
            AnalyticsEnabled = analytics?.Value == bool.TrueString;
            CrashlyticsEnabled = crashlytics?.Value == bool.TrueString;
        }

        public async Task SaveOptionsAsync()
        {
            // Both keys are written on every save, so afterwards the analytics entry exists and no
            // longer reads as an unmade choice; the dialog hides only after both writes finish.
            await _localDatabaseService.AddKeyValuePair(AnalyticsKey, AnalyticsEnabled.ToString()).ConfigureAwait(true);
            await _localDatabaseService.AddKeyValuePair(CrashlyticsKey, CrashlyticsEnabled.ToString()).ConfigureAwait(true);
            ShowAnalyticsDialog = false;
        }
    }
}
