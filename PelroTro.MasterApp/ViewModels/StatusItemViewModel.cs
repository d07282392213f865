/*
 * A named status row: its name is fixed, while its value can change and notifies bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelroTro.MasterApp.ViewModels;

public sealed class StatusItemViewModel : ObservableObject
{
    private string _value;

    public StatusItemViewModel(string name, string value)
    {
        Name = name;
        _value = value;
    }

    public string Name { get; }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
