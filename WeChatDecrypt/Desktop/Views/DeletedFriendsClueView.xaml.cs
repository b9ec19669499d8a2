/*
 * Relays the deleted-friends view model's unlock, remote-support and open-chat requests outward as
 * this control's own events, and runs export through a save dialog. Whenever DataContext changes,
 * handlers are removed from the previous view model before they are added to the new one, so only
 * the current model can raise the view's events. Export writes to the chosen path through the view
 * model, and any exception it throws is shown in a message box instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.Views;

public partial class DeletedFriendsClueView : UserControl
{
    /// <summary>
    /// Holds the model that is currently subscribed, so the next DataContext change unsubscribes
    /// from exactly that instance.
    /// </summary>
    private DeletedFriendsClueViewModel? _viewModel;

    public DeletedFriendsClueView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    public event EventHandler? UnlockRequested;
    public event EventHandler? RemoteSupportRequested;
    public event EventHandler<DeletedFriendClueItem>? OpenChatRequested;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first stops an old model from raising events through this view; a DataContext
        // that is not this view model type leaves the field null with nothing attached.
        Detach(_viewModel);
        _viewModel = e.NewValue as DeletedFriendsClueViewModel;
        Attach(_viewModel);
    }

    private void Attach(DeletedFriendsClueViewModel? viewModel)
    {
        if (viewModel is null) return;
        viewModel.UnlockRequested += OnUnlockRequested;
        viewModel.RemoteSupportRequested += OnRemoteSupportRequested;
        viewModel.OpenChatRequested += OnOpenChatRequested;
    }

    private void Detach(DeletedFriendsClueViewModel? viewModel)
    {
        if (viewModel is null) return;
        viewModel.UnlockRequested -= OnUnlockRequested;
        viewModel.RemoteSupportRequested -= OnRemoteSupportRequested;
        viewModel.OpenChatRequested -= OnOpenChatRequested;
    }

    /// <summary>
    /// Each relay replaces the sender with this view, so listeners receive the control rather than
    /// the view model.
    /// </summary>
    private void OnUnlockRequested(object? sender, EventArgs e)
        => UnlockRequested?.Invoke(this, EventArgs.Empty);

    private void OnRemoteSupportRequested(object? sender, EventArgs e)
        => RemoteSupportRequested?.Invoke(this, EventArgs.Empty);

    private void OnOpenChatRequested(object? sender, DeletedFriendClueItem e)
        => OpenChatRequested?.Invoke(this, e);

    private async void OnExportClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DeletedFriendsClueViewModel viewModel || !viewModel.CanExport)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "导出已删除好友结果",
            Filter = "CSV（*.csv）|*.csv|HTML（*.html）|*.html",
            DefaultExt = ".csv",
            FileName = viewModel.SuggestedExportFileName,
            AddExtension = true
        };
        var owner = Window.GetWindow(this);
        // When the control is not hosted in a window, the dialog is shown without an owner.
        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (result != true) return;

        // The chosen extension alone picks the format. ".html" in any case gives HTML; anything
        // else gets the CSV table.
        var htmlRequested = string.Equals(
            System.IO.Path.GetExtension(dialog.FileName),
            ".html",
            StringComparison.OrdinalIgnoreCase);
        try
        {
            await viewModel.ExportToAsync(dialog.FileName, htmlRequested);
        }
        catch (Exception exception)
        {
            // The message box is owned by the same window as the dialog when one exists.
            var messageOwner = owner;
            if (messageOwner is null)
                MessageBox.Show(exception.Message, "Friend export", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(messageOwner, exception.Message, "Friend export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
