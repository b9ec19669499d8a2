/*
 * Declares the main view model's nested enums: an ascending or descending account activation
 * policy, three delivery result detail levels, and the iOS phone data categories.
 */
namespace WeChatDecrypt.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private enum AccountActivationPolicy
    {
        Ascending,
        Descending
    }

    internal enum DeliveryResult
    {
        Compact,
        Detailed,
        Full
    }

    public enum IosPhoneDataDomain
    {
        Contacts,
        Sms,
        Calls,
        Photos,
        Notes,
        VoiceMemos,
        Calendar,
        Reminders,
        Bookmarks
    }
}
