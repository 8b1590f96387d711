// Stand-in for the helper process that holds the dongle's original driver while the program
// has it swapped. A named-pipe server, started by the libwdi stand-in when it installs a driver,
// that reads one request with the Protocol classes and answers a Response: Ok after putting
// the swapped driver back, NoDriverToReplace when none was swapped.
using System;
using System.IO.Pipes;
using System.Threading;
using Protocol;
using Protocol.Messages;

static class DriverHelper
{
    static Thread serverThread = null;
    static volatile bool waiting = false;

    public static void Start()
    {
        if (waiting)
            return;

        // A helper that has answered its request may still be closing its pipe.
        if (serverThread != null)
            serverThread.Join();

        waiting = true;
        serverThread = new Thread(Serve);
        serverThread.IsBackground = true;
        serverThread.Start();
    }

    static void Serve()
    {
        using (NamedPipeServerStream server = new NamedPipeServerStream(PxPipedBleClient.PipeName, PipeDirection.InOut, 1))
        {
            server.WaitForConnection();
            waiting = false;
            byte[] request = new byte[16];
            int length = server.Read(request, 0, request.Length);

            Response response = new Response(StatusCode.Error);
            if (length > 0)
            {
                Message message = new RestoreDriver();
                message.Deserialize(request);
                if (message.Type == MessageType.RestoreDriver)
                {
                    response.Status = libwdi.swappedDeviceId != null ? StatusCode.Ok : StatusCode.NoDriverToReplace;
                    libwdi.swappedDeviceId = null;
                }
            }

            byte[] reply = response.Serialize();
            server.Write(reply, 0, reply.Length);
            server.Flush();
            Console.WriteLine("driver helper stand-in: {0} request answered {1}", (MessageType)request[0], response.Status);
        }
    }
}
