using CommunityToolkit.Mvvm.ComponentModel;

namespace PelroTro.MasterApp.ViewModels;

/// <summary>One editable route row of the selected connection: a network or host address and a note.</summary>
public sealed class ConnectionRouteItemViewModel : ObservableObject
{
    private string _destination;
    private string _note;

    public ConnectionRouteItemViewModel(string destination, string note)
    {
        _destination = destination;
        _note = note;
    }

    public string Destination
    {
        get => _destination;
        set => SetProperty(ref _destination, value ?? "");
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value ?? "");
    }
}
