using Acceptance;
using WeChatDecrypt.Desktop.ViewModels;

namespace App.DiskPhotos;

/// <summary>
/// One recycled photo on the current page: its ids, whether it is selected, and its thumbnail
/// bytes once loaded. A change of selection from the view is passed to the owner's handler until
/// the item is detached.
/// </summary>
internal sealed class PhotoItemViewModel : ViewModelBase
{
    private readonly AlbumTrack _photo;
    private Action<PhotoItemViewModel, bool>? _selectionHandler;
    private bool _isSelected;
    private byte[]? _thumbnail;

    internal PhotoItemViewModel(AlbumTrack photo)
    {
        _photo = photo ?? throw new ArgumentNullException(nameof(photo));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                _selectionHandler?.Invoke(this, value);
            }
        }
    }

    public byte[]? Thumbnail => _thumbnail;

    internal string ItemId() => _photo.ItemId();

    internal string GroupId() => _photo.GroupId();

    /// <summary>
    /// Sets the selection from the owner, without calling its handler back.
    /// </summary>
    internal void SetSelected(bool selected) => SetProperty(ref _isSelected, selected, nameof(IsSelected));

    internal void SetSelectionHandler(Action<PhotoItemViewModel, bool> handler) => _selectionHandler = handler;

    internal void SetThumbnail(byte[]? thumbnail)
    {
        _thumbnail = thumbnail;
        OnPropertyChanged(nameof(Thumbnail));
    }

    internal void Detach() => _selectionHandler = null;
}
