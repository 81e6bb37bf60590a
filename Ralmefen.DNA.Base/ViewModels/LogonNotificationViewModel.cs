/*
 * Lists stored logon notifications newest first and lets the user open one, delete one or delete
 * all. LoadDataFromDb reads the records, parses each item's JSON into a LoginRequest and its
 * device info, and publishes the sorted list; LoadData and RefreshData both run it, and each
 * deletion calls LoadData again. Opening a notification navigates to the details page, and a
 * record that fails to open is removed from the database. Each item calls back into ItemAction
 * with a string command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Base.DesignViewModels;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// Logon notification page logic
    /// </summary>
    public class LogonNotificationViewModel : BaseViewModel
    {
        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly IDeviceService _deviceService;
        private LoginNotificationItem _selectedItem;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="loggerService"></param>
        /// <param name="appStyles"></param>
        /// <param name="platformService"></param>
        /// <param name="deviceService"></param>
        /// <param name="localDatabaseService"></param>
        public LogonNotificationViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IDeviceService deviceService, ILocalDatabaseService localDatabaseService) : base(loggerService, appStyles, platformService, "LoginNotificationVM")
        {
            _localDatabaseService = localDatabaseService;
            _deviceService = deviceService;
            //add action commands
            RefreshDataCommand = new ActionCommand(RefreshData);
            ClearAllNotificationsCommand =new ActionCommand(DeleteAllNotifications);
        }

        /// <summary>
        /// Check if no data is found
        /// </summary>
        public bool NoData { get; set; }

        /// <summary>
        /// Refresh command action
        /// </summary>
        public ICommand RefreshDataCommand { get; set; }

        /// <summary>
        /// Clear all notification action
        /// </summary>
        public ICommand ClearAllNotificationsCommand { get; set; }

        /// <summary>
        /// Add toolbar item callback
        /// </summary>
        public Action<bool> AddToolbarItemCallback { get; set; }

        /// <summary>
        /// Raised by hand in RefreshData to drive the refresh indicator.
        /// </summary>
        public bool Refreshing { get; set; }

        public List<LoginNotificationItem> Notifications { get; set; }
        /// <summary>
        /// Binding data for selected item
        /// </summary>
        public LoginNotificationItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            // Selecting an item opens it at once. NotificationSelected sets SelectedItem back to
            // null when it finishes, and the null check here keeps that reset from opening
            // anything.
            set
            {
                _selectedItem = value;
                if (value == null)
                {
                    return;
                }
                NotificationSelected(value);
            }
        }

        /// <summary>
        /// Loading data
        /// </summary>
        public async void LoadData()
        {
            // The toolbar callback gets true only when at least one notification is loaded; a null
            // list counts as none.
            await LoadDataFromDb().ConfigureAwait(true);
            AddToolbarItemCallback?.Invoke((Notifications?.Count>0));
        }

        /// <summary>
        /// Runs the same load wrapped in the Refreshing flag; unlike LoadData it does not call
        /// AddToolbarItemCallback.
        /// </summary>
        private async void RefreshData()
        {
            Refreshing = true;
            OnPropertyChanged(nameof(Refreshing));
            await LoadDataFromDb();
            Refreshing = false;
            OnPropertyChanged(nameof(Refreshing));
        }

        private async Task LoadDataFromDb()
        {
            IsBusy = true;
            var items = await _localDatabaseService.GetLoginNotifications().ConfigureAwait(true);
            // When the database returns null, the list and NoData keep their previous values and
            // only IsBusy is reset.
            if (items != null)
            {
                foreach (var item in items)
                {
                    // Wired before parsing, so an item whose JSON fails can still be deleted or
                    // launched.
                    item.SelectItemCallback = ItemAction;
                    try
                    {
                        // Device info is parsed from a JSON string inside the request. A parse
                        // error is logged and the item is kept with whatever was set before the
                        // failure.
                        var request = JsonConvert.DeserializeObject<LoginRequest>(item.NotificationData);
                        item.LoginRequest = request;
                        if (request != null)
                        {
                            var deviceInfo = JsonConvert.DeserializeObject<LogonDeviceInfo>(request.DeviceInfo);
                            item.LogonDeviceInfo = deviceInfo;
                        }
                    }
                    catch (Exception exception)
                    {
                        LoggerService.Error(Tag, exception);
                    }
                }
                Notifications = items.OrderByDescending((i)=> { return i.CreatedTimeUTC; }).ToList();
                NoData = Notifications.Count == 0;
                OnPropertyChanged(nameof(Notifications));
                OnPropertyChanged(nameof(NoData));
                // Account details are refreshed only when the count differs from
                // PreviousNotificationCount, and never on Mac.
                if (PlatformService.PreviousNotificationCount != Notifications.Count && !PlatformService.IsMac())
                {
                    await PlatformService.UpdateAccountsDetails();
                }
            }
            IsBusy = false;
        }

        /// <summary>
        /// Open selected notification item
        /// </summary>
        /// <param name="item"></param>
        public async void NotificationSelected(LoginNotificationItem item)
        {
            try
            {
                if (item == null)
                    return;
                
                // CreatedTimeUTC is read with a zero offset. Any exception in this block,
                // including one from a null LoginRequest left by a failed parse, lands in the
                // catch and deletes that record.
                item.LoginRequest.ReceivedAtUTC = new DateTimeOffset(item.CreatedTimeUTC, TimeSpan.Zero);
                await PlatformService.NavigateToAsync(typeof(NotificationDetailViewModel), item.LoginRequest, true);
            }
            catch (Exception)
            {
                //remove the wrong notification
                await _localDatabaseService.RemoveLoginNotification(item.Id);
            }
            finally
            {
                // Placed in finally so the selection is cleared on every path, allowing the same
                // item to be selected again.
                SelectedItem = null; //clear selection
            }
        }

        /// <summary>
        /// "delete" asks for confirmation, then removes the record, clears the device notification
        /// only when Id is above zero, refreshes account details except on Mac and reloads the
        /// list. "launch" opens the item, and any other value is ignored.
        /// </summary>
        private void ItemAction(object param, LoginNotificationItem item)
        {
            if (param is string command)
            {
                if (command == "delete")
                {
                    PlatformService.DisplayYesNo(TextProvider.GetValue("delete_logon_request_title"), TextProvider.GetValue("delete_logon_request_msg"),
                        async (result) =>
                        {
                            if (!result)
                            {
                                return;
                            }
                            await _localDatabaseService.RemoveLoginNotification(item.Id).ConfigureAwait(true);
                            if (item.Id > 0)
                            {
                                _deviceService.ClearNotification(item.Id, item.KeyValue);
                            }
                            if (!PlatformService.IsMac())
                            {
                                await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                            }
                            LoadData();
                        }, "Yes", "No");
                }
                else if (command == "launch")
                {
                    NotificationSelected(item);
                }
            }
        }

        private void DeleteAllNotifications()
        {
            PlatformService.DisplayYesNo(TextProvider.GetValue("delete_all_logon_request_title"), TextProvider.GetValue("delete_all_logon_request_msg"),
                async (result)=> { 
                    if (!result)  {
                    return;
                    }
                    // The removed records are returned, so each one's device notification is
                    // cleared; unlike the single delete, there is no Id check here.
                    var notificationsToDelete = await _localDatabaseService.RemoveAllLoginNotifications().ConfigureAwait(true);
                    if (notificationsToDelete != null) {
                        foreach(var item in notificationsToDelete)
                        {
                            _deviceService.ClearNotification(item.Id, item.KeyValue);
                        }
                    }
                    if (!PlatformService.IsMac())
                    {
                        await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                    }
                    LoadData();
                }, "Yes", "No");
        }
    }
}
