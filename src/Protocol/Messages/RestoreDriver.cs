/*
 * A message with no fields of its own, typed RestoreDriver.
 */
namespace Protocol.Messages
{
    public class RestoreDriver : Message
    {
        public RestoreDriver() : base(MessageType.RestoreDriver)
        {
        }
    }
}
