using System.IO.Pipes;
using Protocol.Messages;

namespace Protocol
{
    /// <summary>
    /// Client end of the named pipe to the helper process that holds the dongle's original
    /// driver. Each request is one serialized message and the helper answers with a Response.
    /// </summary>
    public class PxPipedBleClient
    {
        /// <summary>
        /// Name of the pipe the helper process listens on.
        /// </summary>
        public const string PipeName = "PxPipedBle";

        NamedPipeClientStream pipe = null;

        /// <summary>
        /// Asks the helper to put the original driver back and returns the status it answers.
        /// Throws TimeoutException when the helper does not accept the connection within
        /// timeoutMs.
        /// </summary>
        public StatusCode RestoreDriver(int timeoutMs)
        {
            pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            pipe.Connect(timeoutMs);

            byte[] request = new Messages.RestoreDriver().Serialize();
            pipe.Write(request, 0, request.Length);
            pipe.Flush();

            // A Response is two bytes: message type, then status.
            byte[] reply = new byte[2];
            pipe.Read(reply, 0, reply.Length);

            Response response = new Response();
            response.Deserialize(reply);
            return response.Status;
        }

        public void Stop()
        {
            if (pipe != null)
            {
                pipe.Dispose();
                pipe = null;
            }
        }
    }
}
