/*
 * Immutable option for the phone import guide, holding a source's title, hint and glyph, a
 * preparation heading with its steps, and a primary action caption bound to its command.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// 手机数据导入来源的图形化引导模型,描述来源图示和准备步骤。
/// </summary>
public sealed class PhoneImportSourceOption
{
    /// <summary>
    /// Stores every argument as given, with no null checks or copying, so the caller owns the step
    /// list and command.
    /// </summary>
    public PhoneImportSourceOption(
        string title,
        string hint,
        string glyph,
        string prepTitle,
        IReadOnlyList<string> steps,
        string primaryActionText,
        ICommand command)
    {
        Title = title;
        Hint = hint;
        Glyph = glyph;
        PrepTitle = prepTitle;
        Steps = steps;
        PrimaryActionText = primaryActionText;
        Command = command;
    }

    public string Title { get; }
    public string Hint { get; }
    public string Glyph { get; }
    public string PrepTitle { get; }
    public IReadOnlyList<string> Steps { get; }
    public string PrimaryActionText { get; }
    public ICommand Command { get; }
}
