/*
 * Message categories a management-interface line can be parsed into.
 */
namespace IxteNor.Engine
{
    public enum MgmtKind
    {
        Unknown,
        Info,
        State,
        Log,
        Password,
        Hold,
        ByteCount,
        Fatal,
        Reply,
    }
}
