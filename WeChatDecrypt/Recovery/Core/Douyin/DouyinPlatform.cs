/*
 * The client platform that a Douyin account's databases came from.
 */
namespace WeChatDecrypt.Recovery.Core.Douyin;

public enum DouyinPlatform
{
    Android,
    Ios,
    HarmonyOS,
}
