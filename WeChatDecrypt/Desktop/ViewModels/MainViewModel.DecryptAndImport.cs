using System.Windows.Input;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Decrypt and import of the selected PC 4.x account with the keys this view model holds.
/// </summary>
public partial class MainViewModel
{
    private ICommand? decryptAndImportCommand;

    public ICommand DecryptAndImportCommand =>
        decryptAndImportCommand ??= new AsyncRelayCommand(DecryptAndImportAsync, () => !IsImporting && Keys.Count > 0);

    private async Task DecryptAndImportAsync()
    {
        try
        {
            using var service = CreateDirectImportService(SelectedAccount);
            var decrypted = await service.ImportAsync(CopyKeysIgnoreCase(Keys));
            StatusMessage = decrypted.Count.ToString();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
