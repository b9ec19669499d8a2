/*
 * Hosts the account merge review view model: detection starts once the window loads, and a close
 * requested while the model is busy is postponed until the work has been cancelled. OnClosing
 * cancels the model and vetoes the close, the property-change handler closes again once IsBusy
 * turns false, and OnClosed unsubscribes and disposes the model.
 */
using System.ComponentModel;
using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;

namespace WeChatDecrypt.Desktop.Views;

public partial class AccountMergeReviewWindow
{
    private readonly AccountMergeReviewViewModel _viewModel;
    /// <summary>
    /// Set when a close was vetoed during busy work, so the next drop of IsBusy to false closes the
    /// window.
    /// </summary>
    private bool _closing;

    public AccountMergeReviewWindow(AccountMergeReviewViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.DetectAsync();
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            _closing = true;
            _viewModel.Cancel();
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_closing && e.PropertyName == nameof(AccountMergeReviewViewModel.IsBusy) && !_viewModel.IsBusy)
            Dispatcher.BeginInvoke(Close);
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
