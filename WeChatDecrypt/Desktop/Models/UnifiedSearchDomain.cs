namespace WeChatDecrypt.Desktop.Models;

/// <summary>Closed content domains searchable through the unified result model.</summary>
public enum UnifiedSearchDomain
{
    /// <summary>Chat messages with verified canonical member selectors.</summary>
    Message = 1,
    /// <summary>Friend, stranger, and session contact profiles.</summary>
    Contact = 2,
    /// <summary>Chatroom members keyed by room, member, and require-bit selector.</summary>
    ChatroomMember = 3,
    /// <summary>Official/public account rows in <c>wacontact</c>.</summary>
    WaContact = 4,
    /// <summary>WeChat Favorites rows and their centralized data resources.</summary>
    Favorite = 5,
    /// <summary>Personal and bundled WeChat sticker resources.</summary>
    Emoticon = 6,
    /// <summary>General database records spanning core chat history and explicitly named secondary readable stores.</summary>
    General = 7,
    /// <summary>Independent Moments and interaction stores.</summary>
    Sns = 8
}
