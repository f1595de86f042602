/*
 * Wraps one package update as a bindable row that carries a selection flag and the latest result,
 * and raises change notifications so a bound view refreshes.
 */
using System.ComponentModel;
using Bravidor.UpdateManager.Core;

namespace Bravidor.UpdateManager.App;

public sealed class PackageRow : INotifyPropertyChanged
{
    private bool selected;
    /// <summary>
    /// Details starts as just the package id and becomes id plus message only after SetResult.
    /// </summary>
    public PackageRow(PackageUpdate package) { Package = package; Details = package.Id; }
    public PackageUpdate Package { get; }
    public string Name => Package.Name;
    public string Installed => Package.Installed;
    public string Available => Package.Available;
    public UpdateStatus State { get; private set; }
    public string Status => State.ToString();
    public string Details { get; private set; }
    /// <summary>
    /// A notification is raised on each assignment, even when the value does not change.
    /// </summary>
    public bool Selected { get => selected; set { selected = value; Changed(nameof(Selected)); } }
    /// <summary>
    /// Status is derived from State, so the notification is raised under the name Status; no
    /// separate notification is raised for State itself.
    /// </summary>
    public void SetResult(PackageResult result) { State = result.Status; Details = Package.Id + "\n" + result.Message; Changed(nameof(Status)); Changed(nameof(Details)); }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
