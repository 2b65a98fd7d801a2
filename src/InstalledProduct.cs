/*
 * Holds one installed product's id, name, product code and version, plus a Selected flag that
 * starts as true and raises PropertyChanged whenever it is set, so bound views refresh.
 */
using System.ComponentModel;

namespace Ralrimex.Setup;

/// <summary>Bu makinede kurulu bir Ralrimex parçası.</summary>
public sealed class InstalledProduct : INotifyPropertyChanged
{
    private bool _selected = true;

    public InstalledProduct(string id, string name, string productCode, string version)
    {
        Id = id;
        Name = name;
        ProductCode = productCode;
        Version = version;
    }

    public string Id { get; }
    public string Name { get; }
    public string ProductCode { get; }
    public string Version { get; }

    public bool Selected
    {
        get => _selected;
        // The event is raised even when the new value equals the old one.
        set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
