/*
 * Sends one UTF-8 text message over a write-only named pipe to a server on the local machine, then
 * closes the connection.
 */
using System;
using System.Text;
using System.IO.Pipes;

namespace launcherUpdate
{
    class PipeMessagesClientClass
    {
        internal const string ServerName = ".";
        internal const string PipeName = "GarnoRoPipe";
        internal const string FullPipeName = PipeName;


        public static void SendSingleMessageToServer(string message)
        {
            using (NamedPipeClientStream namedPipeClient = new NamedPipeClientStream(ServerName, PipeName, PipeDirection.Out))
            {
                // Waits at most 10 milliseconds and throws TimeoutException when no server is
                // listening; nothing here catches it.
                namedPipeClient.Connect(10);
                byte[] bytesToSend = Encoding.UTF8.GetBytes(message);
                if (namedPipeClient.CanWrite)
                {
                    // Raw bytes only, with no length prefix or terminator; the server can see the
                    // end of the message when the client closes.
                    namedPipeClient.Write(bytesToSend, 0, bytesToSend.Length);
                }
                else
                {
                    Console.WriteLine("namedPipeClient writing is not enabled");
                }
            }
        }

    }
}
