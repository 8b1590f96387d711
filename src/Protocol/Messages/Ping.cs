/*
 * A message with no fields of its own, typed Ping.
 */
namespace Protocol.Messages
{
    public class Ping : Message
    {
        public Ping() : base(MessageType.Ping)
        {
        }
    }
}
