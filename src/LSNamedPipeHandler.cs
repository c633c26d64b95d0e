using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// Serves a named pipe on a background thread: each client's message is read into a buffer
    /// and handed to the handler, then the next client is awaited.
    /// </summary>
    public class LSNamedPipeHandler
    {
        // Longer than any command, so the handler can compare the whole stop text.
        private const int BufferSize = 256;

        private readonly string pipeName;
        private readonly Action<byte[]> handler;

        public LSNamedPipeHandler(string pipeName, Action<byte[]> handler)
        {
            this.pipeName = pipeName;
            this.handler = handler;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                while (true)
                {
                    byte[] buffer = new byte[BufferSize];
                    pipe.WaitForConnection();
                    try
                    {
                        int total = 0;
                        int count;
                        while (total < buffer.Length && (count = pipe.Read(buffer, total, buffer.Length - total)) > 0)
                        {
                            total += count;
                        }
                    }
                    catch (IOException)
                    {
                        // the client went away; what arrived is still handed on
                    }
                    pipe.Disconnect();
                    handler(buffer);
                }
            }
        }
    }
}
