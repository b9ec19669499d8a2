/*
 * The ext4 traversal messages, looked up by their readable key. No translated table ships with the
 * program, so each message is its key.
 */
namespace Acquisition;

internal static class Ext4RR
{
    internal static string Get(string key) => key;
}
