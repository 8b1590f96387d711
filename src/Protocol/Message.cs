/*
 * Base message that writes its type as one leading byte and restores it from the first byte;
 * derived messages may override both methods.
 */
namespace Protocol
{
    /// <summary>
    /// 基础报文
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// 报文类型
        /// </summary>
        public MessageType Type { get; protected set; }

        public Message(MessageType type)
        {
            this.Type = type;
        }

        /// <summary>
        /// 报文序列化方法
        /// </summary>
        public virtual byte[] Serialize()
        {
            return new byte[] { (byte)Type };
        }

        /// <summary>
        /// 报文反序列化方法
        /// </summary>
        public virtual void Deserialize(byte[] data)
        {
            // Empty data throws IndexOutOfRangeException; bytes after the first are ignored here.
            Type = (MessageType)data[0];
        }
    }
}
