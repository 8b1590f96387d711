using System;
using Protocol;
using Protocol.Messages;
using Xunit;

namespace SelvaVik.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void Response_IsTypeThenStatus_AndKeepsAStatusByteOutsideTheEnum()
        {
            // Byte 1 is the Response type, followed by status 5.
            Assert.Equal(new byte[] { 1, 5 }, new Response(StatusCode.NoDriverToReplace).Serialize());

            Response response = new Response();
            // 0x7F is not a StatusCode member. Deserialize keeps the raw value rather than
            // rejecting it.
            response.Deserialize(new byte[] { 1, 0x7F });
            Assert.Equal(MessageType.Response, response.Type);
            Assert.Equal((StatusCode)0x7F, response.Status);
            Assert.False(Enum.IsDefined(typeof(StatusCode), response.Status));
        }

        [Fact]
        public void SetDevice_IsTypeThenProductIdThenVendorId()
        {
            SetDevice sent = new SetDevice { ProductId = 0x0001, VendorId = 0x0A12 };
            byte[] data = sent.Serialize();
            // One type byte plus two 16-bit ids.
            Assert.Equal(5, data.Length);
            Assert.Equal((byte)MessageType.SetDevice, data[0]);

            SetDevice received = new SetDevice();
            received.Deserialize(data);
            Assert.Equal(0x0001, received.ProductId);
            Assert.Equal(0x0A12, received.VendorId);
        }

        [Fact]
        public void MessagesWithoutPayload_AreTheirTypeByteAlone()
        {
            Assert.Equal(new byte[] { 4 }, new RestoreDriver().Serialize());
        }

        [Fact]
        public void RestoreDriver_ThrowsTimeoutException_WhenNoHelperListens()
        {
            PxPipedBleClient client = new PxPipedBleClient();
            // A short wait keeps the test quick when no helper answers.
            Assert.Throws<TimeoutException>(() => client.RestoreDriver(200));
            client.Stop();
        }
    }
}
