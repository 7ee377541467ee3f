/*
 * Shows the signed-in user's own desktops in a collection view and, for roles allowed to see them,
 * customer machines in a table, and starts a remote desktop session when an active machine is
 * picked. ViewDidLoad resolves the services and makes this controller the data source and delegate
 * of both views and both search fields. LoadMachines then fetches both lists once and starts a
 * dispatch timer that keeps refreshing them. While a search is running, each refresh writes the
 * saved original list instead of the list on screen, so the filter stays in place. Before any
 * session starts, the code checks that some app handles rdp URLs.
 */
using AppKit;
using Application.Services;
using Common;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using Material.Mac.Animation;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Helpers;
using FenleLio.WindowsConnector.Application.Machines;
using FenleLio.WindowsConnector.Application.Machines.Services;
using Unity;

namespace PresentationMac
{
    /// <summary>
    /// Registered with the Objective-C runtime under this name so the interface file can create it.
    /// Each data source and delegate callback below is exported under its selector, so the views
    /// call it by that name.
    /// </summary>
    [Register("MachinesController")]    
    public class MachinesController : NSViewController, INSCollectionViewDataSource, INSCollectionViewDelegate, INSTableViewDataSource, INSTableViewDelegate, INSSearchFieldDelegate, INSTextFieldDelegate
    {
        #region Private members
        /// <summary>
        /// Tints for the server and desktop icons in the customer table: muted for inactive
        /// machines, green for active ones.
        /// </summary>
        static readonly CGColor CustMachineNotActiveTint = new CGColor(0.79f, 0.81f, 0.72f);
        static readonly CGColor CustMachineActiveTint = new CGColor(0.59f, 0.76f, 0.33f);
        /// <summary>
        /// Reuse identifier that ViewDidLoad registers the item class under and GetItem creates
        /// items with; the two must match.
        /// </summary>
        static readonly string UserMachineNibId = "UserMachineItemController";

        private Logger _logger;
        private IMachinesService _machinesService;
        private ISessionManager _sessionManager;
        /// <summary>
        /// Set once from the user role in ViewDidLoad. It hides the customer area and makes every
        /// refresh skip the customer load.
        /// </summary>
        private bool _customerMachinesAvailable;
        /// <summary>
        /// Created after the first successful load. Each tick stops it, refreshes, and
        /// OnMachinesLoaded starts it again, so refreshes never overlap; it is null after Dispose.
        /// </summary>
        private DispatchTimer _timer;
        /// <summary>
        /// Cleared when the session manager reports expiry; a failed refresh then leads to logout
        /// instead of another retry.
        /// </summary>
        private bool _isSessionAlive = true;
        #endregion Private members
        /// <summary>
        /// Lists the table and collection view count and index into; during a search they hold only
        /// the matching machines.
        /// </summary>
        private List<MachineDto> FilteredUserMachines = new List<MachineDto>();
        private List<MachineDto> FilteredCustomerMachines = new List<MachineDto>();
        /// <summary>
        /// Full lists saved when a search starts and put back when it ends; refreshes that land
        /// mid-search update these.
        /// </summary>
        private List<MachineDto> _originalUserMachines;
        private List<MachineDto> _originalCustomerMachines;

        #region Outlets
        [Outlet]
        private NSImageView activityRing { get; set; }

        [Outlet]
        private NSTextField custDesktopsLbl { get; set; }

        [Outlet]
        private NSSearchField custDesktopsSearch { get; set; }

        [Outlet]
        private NSBox custMachinesArea { get; set; }

        [Outlet]
        private NSTableView customersDesksTable { get; set; }

        [Outlet]
        private NSSearchField myDesksSearch { get; set; }

        [Outlet]
        private NSCollectionView myDesktopsCollection { get; set; }

        [Outlet]
        private NSTextField myDesktopsLbl { get; set; }

        [Outlet]
        private NSTextField userName { get; set; }
        #endregion Outlets

        #region View lifecycle

        /// <summary>
        /// Used by the runtime when the controller is created from the interface file; all setup
        /// waits for ViewDidLoad.
        /// </summary>
        public MachinesController(IntPtr handle) : base(handle)
        {

        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            _logger = LogManager.GetLogger(GetType().Name);
            _machinesService = AppDelegate.Container.Resolve<IMachinesService>();
            _sessionManager = AppDelegate.Container.Resolve<ISessionManager>();
            // Removed again in OnSessionExpired or in Dispose, whichever comes first.
            _sessionManager.SessionExpired += OnSessionExpired;
            _customerMachinesAvailable = RolesHelper.CanViewCustomerMachines(ApplicationContext.Instance.UserRole);
            custMachinesArea.Hidden = !_customerMachinesAvailable;
            userName.StringValue = ApplicationContext.Instance.UserName;
            myDesktopsCollection.DataSource = this;
            myDesktopsCollection.Delegate = this;
            myDesktopsCollection.RegisterClassForItem(typeof(UserMachineItemController), UserMachineNibId);
            customersDesksTable.DataSource = this;
            customersDesksTable.Delegate = this;
            custDesktopsSearch.Delegate = this;
            myDesksSearch.Delegate = this;
            // LoadMachines is async void, so ViewDidLoad returns at its first await while loading
            // goes on.
            LoadMachines();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Nulling the field makes any tick that is already queued return at its null
                // check.
                _timer?.Dispose();
                _timer = null;
                if (_sessionManager != null)
                    _sessionManager.SessionExpired -= OnSessionExpired;
            }
        }

        private void OnSessionExpired(object sender, EventArgs e)
        {
            _isSessionAlive = false;
            // Unsubscribes itself so the flag is cleared at most once; the later removal in
            // Dispose then does nothing.
            _sessionManager.SessionExpired -= OnSessionExpired;
        }

        /// <summary>
        /// First load only: shows the activity ring, and on failure logs the error and shows a
        /// reconnect alert. Nothing awaits this async void method, so it catches all errors itself;
        /// later refreshes report through OnMachinesLoaded.
        /// </summary>
        private async void LoadMachines()
        {
            try
            {
                activityRing.Hidden = false;
                await PerformLoadMachines(_customerMachinesAvailable);
                // Redraws both views from the lists the refresh methods assigned.
                myDesktopsCollection.ReloadData();
                customersDesksTable.ReloadData();
                _timer = new DispatchTimer(() =>
                {
                    if (_timer == null)
                    {
                        return;
                    }
                    // Stopped before the load starts, so a slow refresh cannot queue more ticks;
                    // OnMachinesLoaded restarts or stops it for good.
                    _timer.Stop(true);
                    _logger.Info("Start loading machines");
                    // Not awaited here; the continuation runs OnMachinesLoaded on the main-thread
                    // context captured when the tick runs.
                    PerformLoadMachines(_customerMachinesAvailable)
                    .ContinueWith(OnMachinesLoaded, TaskScheduler.FromCurrentSynchronizationContext());
                });
                _timer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                Services.Navigation.ShowAlert("Error loading machines", "Please logoff and login again to reconnect to your resources");
            }
            finally
            {
                // Runs on success and failure alike, so the ring never stays visible after the
                // first load.
                activityRing.Hidden = true;
            }
        }

        /// <summary>
        /// Runs both loads on thread-pool threads and completes when both do; WhenAll faults if
        /// either load faults. Task.Run unwraps the returned tasks, so completion means the service
        /// call has finished.
        /// </summary>
        private Task PerformLoadMachines(bool customerMachinesAvailable)
        {
            return Task.WhenAll(
                Task.Run(RefreshUserMachinesAsync)
                , Task.Run(() =>
                {
                    if (!customerMachinesAvailable)
                    {
                        // The customer load is skipped for this role; the task completes at once
                        // and its value is ignored.
                        return Task.FromResult<byte>(0);
                    }
                    return RefreshCustomerMachines();
                }));
        }

        private async Task RefreshCustomerMachines()
        {
            var customerMachines = await _machinesService.LoadCustomerDesktops();
            // The search field and the lists are touched only on the main thread, the same thread
            // the search callbacks run on.
            BeginInvokeOnMainThread(() =>
            {
                // While searching, the new data replaces the saved original, so ending the search
                // shows it; the filtered list on screen stays until then.
                if (custDesktopsSearch.IsSearching())
                {
                    _originalCustomerMachines = new List<MachineDto>(customerMachines);
                }
                else
                {
                    FilteredCustomerMachines = new List<MachineDto>(customerMachines);
                }
            });
        }

        private async Task RefreshUserMachinesAsync()
        {
            var myMachines = await _machinesService.LoadMyDesktops(ApplicationContext.Instance.UserRole);
            BeginInvokeOnMainThread(() =>
            {
                if (myDesksSearch.IsSearching())
                {
                    _originalUserMachines = new List<MachineDto>(myMachines);
                }
                else
                {
                    FilteredUserMachines = new List<MachineDto>(myMachines);
                }
            });
        }

        /// <summary>
        /// Continuation for each timer refresh, on the main thread. A failure while the session is
        /// alive is logged and the timer restarted, so the next tick retries. After expiry it stops
        /// the timer and goes back to login without restarting.
        /// </summary>
        private void OnMachinesLoaded(Task task)
        {
            if (task.IsFaulted)
            {
                _logger.Error(task.Exception);
                if (!_isSessionAlive)
                {
                    _timer.Stop(false);
                    OnLogout();
                    return;
                }
            }
            else
            {
                _logger.Info("Machines loaded");
                myDesktopsCollection.ReloadData();
                customersDesksTable.ReloadData();
            }
            // Reached on success and on a failure while the session is still alive.
            _timer.Start();
        }

        private void OnLogout()
        {
            // Posted to the main thread; null stands in for the button, which Logout does not
            // read.
            BeginInvokeOnMainThread(() => Logout(null));
        }

        #endregion View lifecycle

        #region Actions
        [Action("Logout:")]
        private void Logout(NSButton sender)
        {
            Services.Navigation.SwitchToLoginWindow(this);
        }
        #endregion Actions

        #region Search distributions
        /// <summary>
        /// Saves the current list as the original and shows only matches for the search text.
        /// ToList builds a new filtered list, so the saved original keeps every machine.
        /// </summary>
        [Export("searchFieldDidStartSearching:")]
        public void SearchingStarted(NSSearchField searchField)
        {
            if (searchField == custDesktopsSearch)
            {
                _originalCustomerMachines = FilteredCustomerMachines;
                FilteredCustomerMachines = _originalCustomerMachines
                    .Where(GetSearchPredicate(searchField.StringValue))
                    .ToList();
                customersDesksTable.ReloadData();
            }
            else
            {
                _originalUserMachines = FilteredUserMachines;
                FilteredUserMachines = _originalUserMachines
                    .Where(GetSearchPredicate(searchField.StringValue))
                    .ToList();
                myDesktopsCollection.ReloadData();
            }
        }

        /// <summary>
        /// Puts back the saved list, including any refresh that arrived during the search, and
        /// redraws.
        /// </summary>
        [Export("searchFieldDidEndSearching:")]
        public void SearchingEnded(NSSearchField searchField)
        {
            if (searchField == custDesktopsSearch)
            {
                FilteredCustomerMachines = _originalCustomerMachines;
                customersDesksTable.ReloadData();
            }
            else
            {
                FilteredUserMachines = _originalUserMachines;
                myDesktopsCollection.ReloadData();
            }
        }

        /// <summary>
        /// An empty term matches everything. Otherwise it matches a case-insensitive substring of
        /// the machine name or the domain. A null domain makes the lifted comparison false: for
        /// term "lab", a machine named "LAB-01" matches whatever its domain is.
        /// </summary>
        private Func<MachineDto, bool> GetSearchPredicate(string searchTerm)
        {
            return (x) =>
                string.IsNullOrEmpty(searchTerm)
                || x.MachineName.IndexOf(searchTerm, StringComparison.CurrentCultureIgnoreCase) >= 0
                || x.DomainName?.IndexOf(searchTerm, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
        #endregion Search distributions
        #region Customer Machines Distribution

        /// <summary>
        /// Besides returning the count, sets the heading to its placeholder text followed by the
        /// count, so 12 machines adds " (12)".
        /// </summary>
        [Export("numberOfRowsInTableView:")]
        public nint GetRowCount(NSTableView tableView)
        {
            custDesktopsLbl.StringValue = $"{custDesktopsLbl.PlaceholderString} ({FilteredCustomerMachines.Count})";
            return FilteredCustomerMachines.Count;
        }

        [Export("tableView:viewForTableColumn:row:")]
        public NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Reuses a cell by column identifier; each column's prototype is expected to be a
            // table cell view.
            var cellView = tableView.MakeView(tableColumn.Identifier, this) as NSTableCellView;
            var machine = FilteredCustomerMachines[(int)row];
            // Text colour follows the active flag in every column that has a text field; the icon
            // column may have none.
            if (cellView.TextField != null)
            {
                cellView.TextField.TextColor = machine.IsActive
                    ? NSColor.LabelColor
                    : NSColor.SecondaryLabelColor;
            }

            // The column identifier picks which machine field the cell shows; an identifier not
            // listed leaves the cell's content unchanged.
            switch (tableColumn.Identifier)
            {
                case "IconCellID":
                    cellView.ImageView.Image = NSImage.ImageNamed(machine.IsServer ? "server" : "desktop")
                        .ImageTintedWithColor(NSColor.FromCGColor(machine.IsActive ? CustMachineActiveTint : CustMachineNotActiveTint));
                    break;
                case "NameCellID":
                    cellView.TextField.StringValue = machine.MachineName;
                    break;
                case "IPCellID":
                    cellView.TextField.StringValue = machine.IpAddress;
                    break;
                case "DomainCellID":
                    cellView.TextField.StringValue = machine.DomainName;
                    break;
                case "UsersCntCellID":
                    cellView.TextField.StringValue = machine.AssignedUserCount.ToString();
                    break;
                case "GroupsCntCellID":
                    cellView.TextField.StringValue = machine.AssignedGroupCount.ToString();
                    break;
            }
            return cellView;
        }

        /// <summary>
        /// Selection acts as a click: it starts a session and then clears the selection, so the
        /// same row can be clicked again. Clearing raises this callback again with row -1, which
        /// the guard ignores.
        /// </summary>
        [Export("tableViewSelectionDidChange:")]
        public void SelectionDidChange(Foundation.NSNotification notification)
        {
            if (customersDesksTable.SelectedRow < 0)
            {
                return;
            }
            OnCustomerMachineSelected(FilteredCustomerMachines[(int)customersDesksTable.SelectedRow]);
            customersDesksTable.DeselectAll(this);
        }

        private void OnCustomerMachineSelected(MachineDto machineDto)
        {
            if (!EnsureRdpClientIsInstalled())
            {
                return;
            }
            activityRing.Hidden = false;
            var rdpTask = _machinesService.StartRdpSession(machineDto);
            // Runs only when the session task faults (neither completed nor canceled). It logs the
            // exception and passes an alert handler for RapidClicksNotAcceptableException to
            // HandleException.
            rdpTask.ContinueWith(
                arg =>
                {
                    _logger.Error(arg.Exception);
                    arg.HandleException<Common.Exceptions.RapidClicksNotAcceptableException>(
                    exc => Services.Navigation.ShowAlert("RDP connection failed", exc.Message));
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.FromCurrentSynchronizationContext());
            // No options given, so this runs whatever the outcome and always hides the ring.
            rdpTask.ContinueWith(arg => activityRing.Hidden = true, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Inactive machines cannot be selected, so they never start a session.
        /// </summary>
        [Export("tableView:shouldSelectRow:")]
        public bool ShouldSelectRow(NSTableView tableView, nint row)
        {
            return FilteredCustomerMachines[(int)row].IsActive;
        }

        #endregion Customer Machines Distribution

        #region User Machines Distribution

        /// <summary>
        /// The tile text puts the machine name and the domain on two lines; the icon file depends
        /// on the active flag.
        /// </summary>
        public NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            var viewItem = collectionView.MakeItem(UserMachineNibId, indexPath) as UserMachineItemController;
            var machine = FilteredUserMachines[(int)indexPath.Item];
            viewItem.Name = $"{machine.MachineName}{Environment.NewLine}{machine.DomainName}";
            viewItem.Icon = NSImage.ImageNamed(machine.IsActive ? "desktop-active.png" : "desktop-not-active.png");
            return viewItem;
        }

        /// <summary>
        /// Also updates the heading to its placeholder text followed by the count, as in
        /// GetRowCount.
        /// </summary>
        public nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            myDesktopsLbl.StringValue = $"{myDesktopsLbl.PlaceholderString} ({FilteredUserMachines.Count})";
            return FilteredUserMachines.Count;
        }

        /// <summary>
        /// Uses only the first selected path: it plays the ripple on that tile, starts the session,
        /// and clears the selection so the tile can be clicked again.
        /// </summary>
        [Export("collectionView:didSelectItemsAtIndexPaths:")]
        public void ItemsSelected(NSCollectionView collectionView, NSSet set)
        {
            if (set.Count == 0)
            {
                return;
            }
            var path = set.ToArray<NSIndexPath>().First();
            var item = collectionView.GetItem(path);
            (item as UserMachineItemController).AnimateSelection();
            OnUserMachineSelected(FilteredUserMachines[(int)path.Item]);
            collectionView.DeselectAll(this);
        }

        /// <summary>
        /// Returning an empty set refuses the selection when the first requested machine is
        /// inactive.
        /// </summary>
        [Export("collectionView:shouldSelectItemsAtIndexPaths:")]
        public Foundation.NSSet ShouldSelectItems(NSCollectionView collectionView, Foundation.NSSet set)
        {
            var path = set.ToArray<NSIndexPath>().First();
            return FilteredUserMachines[(int)path.Item].IsActive ? set : new NSSet();
        }

        /// <summary>
        /// Same flow as OnCustomerMachineSelected: client check, activity ring, session start, then
        /// a fault-only alert and an always-run ring hide.
        /// </summary>
        private void OnUserMachineSelected(MachineDto machineDto)
        {
            if (!EnsureRdpClientIsInstalled())
            {
                return;
            }
            activityRing.Hidden = false;
            var rdpTask = _machinesService.StartRdpSession(machineDto);
            rdpTask.ContinueWith(
                arg =>
                {
                    _logger.Error(arg.Exception);
                    arg.HandleException<Common.Exceptions.RapidClicksNotAcceptableException>(
                        exc => Services.Navigation.ShowAlert("RDP connection failed", exc.Message));
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.FromCurrentSynchronizationContext());
            rdpTask.ContinueWith(arg => activityRing.Hidden = true, TaskScheduler.FromCurrentSynchronizationContext());
        }
        #endregion User Machines Distribution

        #region Private helpers
        /// <summary>
        /// Asks Launch Services for the default handler of the rdp scheme; if there is none, it
        /// shows a modal alert and returns false. Buttons are numbered in the order added, so
        /// Second is the install button, which opens the client's store page.
        /// </summary>
        private bool EnsureRdpClientIsInstalled()
        {
            var defaultRdpClient = CoreServices.LaunchServices.GetDefaultHandlerForUrlScheme("rdp");
            if (defaultRdpClient == null)
            {
                var alert = new NSAlert
                {
                    AlertStyle = NSAlertStyle.Critical,
                    InformativeText = "We were unable to detect a Remote Desktop Services client already installed." +
                    " Please download the Microsoft Remote Desktop Connection client from the app store." +
                    " Our Connector requires this to be able to launch it and establish a remote connection.",
                    MessageText = "Software Required for Remote Sessions"
                };
                alert.AddButton("Cancel");
                alert.AddButton("Install Microsoft RDP Client");
                // Choosing Install opens the App Store; either way no session starts until a
                // client is installed.
                if (alert.RunModal() == (int)NSAlertButtonReturn.Second)
                {
                    NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("macappstore://itunes.apple.com/us/app/microsoft-remote-desktop-10/id1295203466?mt=12"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes each outlet's managed wrapper and nulls it so nothing later touches a released
        /// view.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (activityRing != null)
            {
                activityRing.Dispose();
                activityRing = null;
            }

            if (custDesktopsLbl != null)
            {
                custDesktopsLbl.Dispose();
                custDesktopsLbl = null;
            }

            if (custDesktopsSearch != null)
            {
                custDesktopsSearch.Dispose();
                custDesktopsSearch = null;
            }

            if (custMachinesArea != null)
            {
                custMachinesArea.Dispose();
                custMachinesArea = null;
            }

            if (customersDesksTable != null)
            {
                customersDesksTable.Dispose();
                customersDesksTable = null;
            }

            if (myDesksSearch != null)
            {
                myDesksSearch.Dispose();
                myDesksSearch = null;
            }

            if (myDesktopsCollection != null)
            {
                myDesktopsCollection.Dispose();
                myDesktopsCollection = null;
            }

            if (myDesktopsLbl != null)
            {
                myDesktopsLbl.Dispose();
                myDesktopsLbl = null;
            }

            if (userName != null)
            {
                userName.Dispose();
                userName = null;
            }
        }
        #endregion
    }
}
