/*
 * Response messages carry a status code after the type byte, serialized as exactly two bytes.
 */
using System;

namespace Protocol.Messages
{
    public enum StatusCode : byte
    {
        Invalid,
        Ok,
        Error,
        DeviceNotFound,
        DeviceWasNotSet,
        NoDriverToReplace,
    }

    public class Response : Message
    {
        public StatusCode Status { get; set; }

        /// <summary>
        /// Invalid is the zero value, so an unset status reads as Invalid.
        /// </summary>
        public Response() : this(StatusCode.Invalid)
        {
        }
        
        public Response(StatusCode status) : base(MessageType.Response)
        {
            Status = status;
        }

        public override byte[] Serialize()
        {
            var data = new byte[2];
            data[0] = (byte)Type;
            data[1] = (byte)Status;
            return data;
        }

        public override void Deserialize(byte[] data)
        {
            base.Deserialize(data);

            // Needs two or more bytes; the cast keeps bytes outside StatusCode unchanged.
            Status = (StatusCode)data[1];
        }
    }
}
