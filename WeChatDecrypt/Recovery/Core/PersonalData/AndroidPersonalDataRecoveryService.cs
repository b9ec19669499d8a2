/*
 * Android personal-data helpers shared by the backup parsers: MapCallType maps an Android call-log type
 * (CallLog.Calls: 1 incoming, 2 outgoing, 3 missed, 4 voicemail, 5 rejected, 6 blocked, 7
 * answered elsewhere) to the program's call type (1 incoming, 2 outgoing, 3 missed, 4 rejected;
 * 0 unknown).
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

internal static class AndroidPersonalDataRecoveryService
{
    internal static int MapCallType(int androidCallType) => androidCallType switch
    {
        1 or 7 => 1,
        2 => 2,
        3 or 4 => 3,
        5 or 6 => 4,
        _ => 0,
    };
}
