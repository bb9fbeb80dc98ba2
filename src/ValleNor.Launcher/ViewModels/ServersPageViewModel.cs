/*
 * Shows one server model on the servers page. The list holds only that model, refresh and play
 * come from the caller, and only the copy-address action is built here.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;

namespace ValleNor.Launcher.ViewModels;

public sealed class ServersPageViewModel : BaseViewModel
{
    private readonly Action<string> _notify;

    public ServersPageViewModel(ServerStatusModel server, ICommand refreshCommand, ICommand playCommand,
        Action<string> notify)
    {
        Server = server;
        // The list starts with one entry, so ServersCountText uses the singular form unless more
        // models are added.
        Servers = new ObservableCollection<ServerStatusModel> { server };
        _notify = notify;
        RefreshCommand = refreshCommand;
        PlayCommand = playCommand;
        CopyAddressCommand = new RelayCommand(CopyAddress);

        // Any property change on the server model re-raises AddressText, because that text is
        // derived from GameServerAddress through ResolveAddress.
        Server.PropertyChanged += (_, _) => OnPropertyChanged(nameof(AddressText));
    }

    public ServerStatusModel Server { get; }
    public ObservableCollection<ServerStatusModel> Servers { get; }

    public ICommand RefreshCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand CopyAddressCommand { get; }

    public string ServersCountText => $"{Servers.Count} {(Servers.Count == 1 ? "сервер" : "серверов")}";
    public string AddressText => GameLaunchService.ResolveAddress(Server.GameServerAddress);

    private void CopyAddress()
    {
        try
        {
            // If Clipboard.SetText throws a COMException, the success notice is skipped and a
            // failure notice is shown instead.
            Clipboard.SetText(AddressText);
            _notify("Адрес скопирован");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            _notify("Не удалось скопировать адрес");
        }
    }
}
