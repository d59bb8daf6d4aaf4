/*
 * Drives the connect step of the join wizard. ExecutePageActionAsync checks local admin rights and
 * builds an https URI from the typed address. It then uses ConnectHelper to test reachability,
 * fetch join info, prepare inventory and create a workload, and stores the workload id in
 * App.Config. On success it returns an overview page filled with the join info; otherwise it stays
 * on the current page and shows a loading or error message through the bound visibility
 * properties. Whenever either input changes, the shared wizard button is re-enabled or disabled.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;
using Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Join.Connect;
using Zenratec.Hdpb.Cmc.V1;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

public partial class ConnectViewModel : PageDataContext
{
    private static ILogger logger = LogManager.GetLogger();

    [ObservableProperty]
    private string? joinKey;
    
    [ObservableProperty]
    private string? message;

    [ObservableProperty]
    private string? serverAddress = GetServerAddress();

    [ObservableProperty]
    private Visibility loadingMessageVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private Visibility errorMessageVisibility = Visibility.Collapsed;

    public ConnectViewModel(JoinViewModel vm) : base(vm)
    { }

    public ConnectViewModel() : this(new JoinViewModel())
    { }

    partial void OnServerAddressChanged(string? value)
    {
        // Generated change hooks keep the button state in step with every edit of either field.
        EnableButton();
    }

    partial void OnJoinKeyChanged(string? value)
    {
        EnableButton();
    }

    protected override void UpdateWindow()
    {
        vm.ButtonText = Strings.Next;
        vm.IsButtonDefault = true;
        EnableButton();
    }

    public override async Task<Page> ExecutePageActionAsync(Page page)
    {
        try
        {
            JoinInfo? info = await ConnectAsync();
            // ConnectAsync returns null only when the reachability test fails.
            if (info is not null)
            {
                OverviewViewModel vm = new(this.vm);
                OverviewPage nextPage = new() { DataContext = vm };
                
                vm.UpdateData(info);
                return nextPage;
            }
            // Clears the loading message so the page is left idle rather than showing progress.
            ShowMessage(Status.None);
        }
        catch (ConnectException ex)
        {
            logger.Error(ex.Message);
            ShowMessage(Status.Error, ex.Message);
        }
        catch (Exception ex)
        {
            logger.Error(ex.ToString());
            string message = $"{Strings.UnexpectedError}\n\n{ex.Message}";
            ShowMessage(Status.Error, message);
        }
        // Returning the same page keeps the wizard on this step.
        return page;
    }

    private void EnableButton()
    {
        bool enable = !string.IsNullOrEmpty(ServerAddress) && 
                       !string.IsNullOrEmpty(JoinKey);
        vm.IsButtonEnabled = enable;
    }

    private enum Status
    {
        None, Loading, Error
    }

    private void ShowMessage(Status status, string? message = null)
    {
        Visibility IsVisibleWhen(bool condition) => condition ? Visibility.Visible : Visibility.Collapsed;

        LoadingMessageVisibility = IsVisibleWhen(status == Status.Loading);
        ErrorMessageVisibility = IsVisibleWhen(status == Status.Error);
        Message = message;
    }

    private void ShowLoadingMessage(string message)
    {
        ShowMessage(Status.Loading, message);
    }

    private async Task<JoinInfo?> ConnectAsync()
    {
        // Runs on the thread pool so the role check does not block the UI thread.
        bool isAdmin = await Task.Run(TokenManager.HasLocalRole);
        if (!isAdmin)
        {
            logger.Error("The current user is not an administrator.");
            throw new ConnectException(Strings.AdminRequired);
        }

        // The user types only host[:port], so the scheme is added here; "host:8443" gives Port
        // 8443, while a bare "host" gets the https default 443.
        if (!Uri.TryCreate("https://" + ServerAddress, UriKind.Absolute, out var uri))
        {
            logger.Error($"Invalid input: '{ServerAddress}'.");
            throw new ConnectException(Strings.InvalidServerAddress);
        }

        ShowLoadingMessage(Strings.ConnectingToServer);

        logger.Info($"Connecting to '{ServerAddress}'...");
        // Not null here, because the button is enabled only when JoinKey is non-empty.
        var helper = new ConnectHelper(JoinKey!);
        if (!await helper.TestServerReachableAsync(uri.Host, uri.Port))
        {
            return null;
        }

        JoinInfo joinInfo = await helper.GetJoinInfoAsync();
        EventStore.Add(EventLogs.ConnectedServer(App.Config.ServerUrl!, joinInfo.BackupServerUrl));

        logger.Info("Creating inventory...");
        // The helper reports its progress steps through the loading-message callback.
        await helper.PrepareInventoryAsync(ShowLoadingMessage);

        logger.Info("Creating workload...");
        ShowLoadingMessage(Strings.CreatingWorkload); 
        string workloadId = await helper.CreateWorkloadAsync();
        App.Config.WorkloadId = workloadId;

        return joinInfo;
    }

    private static string? GetServerAddress()
    {
        string? serverUrl = App.Config.ServerUrl;
        if (!string.IsNullOrEmpty(serverUrl))
        {
            try
            {
                Uri uri = new(serverUrl);
                string host = uri.Host;
                if (!uri.IsDefaultPort)
                {
                    host += $":{uri.Port}";
                }
                return host;
            }
            catch (Exception ex)
            {
                logger.Error("Invalid server URL: " + serverUrl, ex);
                App.Config.ServerUrl = null;
            }
        }
        return null;
    }
}
