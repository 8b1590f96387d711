/*
 * Byte message type codes numbered from one: Response 1 to RestoreDriver 4.
 */
namespace Protocol
{
    public enum MessageType : byte
    {
        Response = 1,
        Ping,
        SetDevice,
        RestoreDriver,
    }
}
