using System.Collections.ObjectModel;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// The tutorial pages shown on first run and from the menu. Finishing or skipping it goes on to
    /// the app PIN setup while no app login is set up yet, and back to the master page after that.
    /// </summary>
    public class TutorialsViewModel : BaseViewModel
    {
        private readonly ILocalDatabaseService _localDatabaseService;
        private int _position;

        public ObservableCollection<TutorialItem> TutorialItems { get; private set; }

        public int Position
        {
            get => _position;
            set
            {
                if (SetProperty(ref _position, value))
                {
                    OnPropertyChanged(nameof(NextButtonText));
                }
            }
        }

        public string NextButtonText => Position >= TutorialItems.Count - 1 ? TextProvider.GetValue("done") : TextProvider.GetValue("next");

        public ICommand NextCommand { get; private set; }
        public ICommand SkipCommand { get; private set; }

        public TutorialsViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, ILocalDatabaseService localDatabaseService)
            : base(loggerService, appStyles, platformService, "TutorialsVM")
        {
            _localDatabaseService = localDatabaseService;
            TutorialItems = new ObservableCollection<TutorialItem>();
            for (var i = 1; i <= 3; i++)
            {
                TutorialItems.Add(new TutorialItem
                {
                    Index = i,
                    Title = TextProvider.GetValue($"tutorial_title_{i}"),
                    Description = TextProvider.GetValue($"tutorial_description_{i}"),
                    Image = $"tutorial_{i}",
                    IsEndItem = i == 3
                });
            }

            NextCommand = new ActionCommand(() =>
            {
                if (Position < TutorialItems.Count - 1)
                {
                    Position++;
                    return;
                }
                Finish();
            });
            SkipCommand = new ActionCommand(Finish);
        }

        private async void Finish()
        {
            var loginType = await _localDatabaseService.GetKeyValueAsync("app_login_type_key").ConfigureAwait(true);
            PlatformService.NavigateToOnUI(loginType == null ? typeof(RegisterAppViewModel) : typeof(MasterViewModel), null, false);
        }
    }

    /// <summary>
    /// The navigation key for the tutorial opened from the menu; it is shown by the same view and
    /// view model as the first-run tutorial.
    /// </summary>
    public class InAppTutorialsViewModel : TutorialsViewModel
    {
        public InAppTutorialsViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, ILocalDatabaseService localDatabaseService)
            : base(loggerService, appStyles, platformService, localDatabaseService)
        {
        }
    }
}
