/*
 * SetDevice messages carry product and vendor IDs as five bytes: type, then each ID in two bytes.
 */
using System;
using System.Linq;

namespace Protocol.Messages
{
    public class SetDevice : Message
    {
        public ushort ProductId { get; set; }
        public ushort VendorId { get; set; }

        public SetDevice() : base(MessageType.SetDevice)
        {
        }

        public override byte[] Serialize()
        {
            // BitConverter uses machine byte order: ProductId 0x1234 on little-endian gives 34 12.
            var data = new byte[] { (byte)Type }.
                Concat(BitConverter.GetBytes(ProductId)).
                Concat(BitConverter.GetBytes(VendorId));
            return data.ToArray();
        }

        public override void Deserialize(byte[] data)
        {
            base.Deserialize(data);

            // Throws if data has fewer than five bytes.
            ProductId = BitConverter.ToUInt16(data, 1);
            VendorId = BitConverter.ToUInt16(data, 3);
        }
    }
}
