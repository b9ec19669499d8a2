namespace WeChatDecrypt.Desktop.Services;

/// <summary>Stores the authenticated local session state.</summary>
public interface IAuthTokenStore
{
    AuthSession Load();
    /// <summary>
    /// Save takes the whole session; there is no partial update.
    /// </summary>
    void Save(AuthSession session);
    /// <summary>Removes persisted data.</summary>
    void Clear();
}
