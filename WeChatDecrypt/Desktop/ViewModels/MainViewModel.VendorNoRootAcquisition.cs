using System.Windows;
using System.Windows.Input;
using WeChatDecrypt.Desktop.Views;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The opener of the vendor no-root acquisition page, whose backups arrive in the backup folder.
/// </summary>
public partial class MainViewModel
{
    private ICommand? openVendorNoRootAcquisitionCommand;

    public ICommand OpenVendorNoRootAcquisitionCommand =>
        openVendorNoRootAcquisitionCommand ??= new RelayCommand(OpenVendorNoRootAcquisition, () => !IsImporting);

    private void OpenVendorNoRootAcquisition()
    {
        using PreflightViewModel viewModel = new(global::Records.DataPaths.GetBackupDirectory());
        // As with the wizards, a set ItemFilterProperty receives the view model and no window is
        // shown.
        if (ItemFilterProperty != null)
        {
            ItemFilterProperty(viewModel);
        }
        else
        {
            new VendorNoRootAcquisitionWindow(viewModel) { Owner = Application.Current?.MainWindow }.ShowDialog();
        }
    }
}
