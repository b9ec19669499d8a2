/*
 * WPF DataTemplateSelector that picks a chat-message template from MessageInfo.MessageType. XAML
 * supplies each template through the properties; any that is left unset falls back to the base
 * selector.
 */
using System.Windows;
using System.Windows.Controls;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Helpers;

public class MessageContentTemplateSelector : DataTemplateSelector
{
    public DataTemplate? TextTemplate { get; set; }
    public DataTemplate? ImageTemplate { get; set; }
    public DataTemplate? VoiceTemplate { get; set; }
    public DataTemplate? EmojiTemplate { get; set; }
    public DataTemplate? VideoTemplate { get; set; }
    public DataTemplate? FileTemplate { get; set; }
    public DataTemplate? CardTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        if (item is MessageInfo message)
        {
            // Type 49 gets FileTemplate only when MessageDisplayFormatter.IsFileMessage agrees.
            // Other type-49 messages and every unlisted type use CardTemplate. If the chosen
            // property is null, the ?? hands the choice to the base selector.
            return message.MessageType switch
            {
                1 /* Text */ => TextTemplate,
                3 /* Image */ => ImageTemplate,
                34 /* Voice */ => VoiceTemplate,
                47 /* Emoji */ => EmojiTemplate,
                43 /* Video */ => VideoTemplate,
                49 when MessageDisplayFormatter.IsFileMessage(message) => FileTemplate,
                _ => CardTemplate
            } ?? base.SelectTemplate(item, container);
        }
        return base.SelectTemplate(item, container);
    }
}
