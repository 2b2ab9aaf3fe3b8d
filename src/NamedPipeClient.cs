using System.Text;
using System;
using System.IO;
using System.IO.Pipes;

namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    /// <summary>
    /// A message-mode client for one request and one reply; the caller owns it and must call close.
    /// </summary>
    public class NamedPipeClient
    {
        /// <summary>
        /// Connect blocks for up to 60000 ms, that is 60 s, and then throws a TimeoutException.
        /// </summary>
        private const int DefaultTimeout = 60000;
        private readonly PipeStream _stream;
        private static readonly UTF8Encoding utf8EncodingNoBOM = new UTF8Encoding(false);

        private const int DefaultRecvBufSize = 1024;

        public static NamedPipeClient CreateClient(string name)
        {
            /*
            * Pipe::NamedPipeClientStream(string server, string pipeName, PipeDirection direction) — This constructor initializes a new
            * instance of the NamedPipeClientStream class with the specified server name, pipe name, and pipe direction.
            */
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);

            // Client::Pipe::NamedPipeClientStream::Connect(int timeout) — This method establishes a connection to a named
            // pipe server by using a specified time-out interval.
            try
            {
                pipe.Connect(DefaultTimeout);

                // Read mode can only be set after connecting; message mode is what lets ReadString
                // detect message boundaries.
                pipe.ReadMode = PipeTransmissionMode.Message;
            }
            catch
            {
                // The caller gets no client to close, so the stream is released here.
                pipe.Dispose();
                throw;
            }

            return new NamedPipeClient(pipe);
        }

        private NamedPipeClient(PipeStream stream)
        {
            PluginTrace.TraceObj.TraceMsg($"NamedPipeClient:constructor: Entry");
            _stream = stream;
        }

        public String ReadString()
        {
            PluginTrace.TraceObj.TraceMsg($"NamedPipeClient:ReadString: Entry");
            int len = 0;

            var buf = new Byte[DefaultRecvBufSize];

            /* Memory Stream implementation */
            using (MemoryStream ms = new MemoryStream())
            {
                do
                {
                    // Client::Pipe::PipeStream::Read(byte[] buffer, int offset, int count) — Reads a block of bytes from the
                    // current stream and writes the data to a buffer.
                    len = _stream.Read(buf, 0, DefaultRecvBufSize);
                    ms.Write(buf, 0, len);
                } while (!_stream.IsMessageComplete && len > 0);

                // Convert bytes to string
                String content = ConvertByteArrayToString(ms.GetBuffer(), 0, (int)ms.Length);

                PluginTrace.TraceObj.TraceMsg($"NamedPipeClient:ReadString: Success");

                return content;
            }
        }

        public bool WriteString(string message)
        {
            // UTF-8 without a BOM, so the server does not see stray leading bytes.
            var messageBuffer = ConvertStringToByteArray(message);

            PluginTrace.TraceObj.TraceMsg($"NamedPipeClient:Send: Entry");

            if (_stream == null)
            {
                PluginTrace.TraceObj.TraceErr($"NamedPipeClient:SendString: _stream null");
                return false;
            }

            _stream.Write(messageBuffer, 0, messageBuffer.Length);
            PluginTrace.TraceObj.TraceMsg($"NamedPipeClient:SendString: success");

            return true;
        }

        // Client::Pipe::PipeStream::Close() — Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
        public void close()
        {
            _stream?.Close();
        }

        private static string ConvertByteArrayToString(byte[] messageBuffer, int index, int count)
        {
            return utf8EncodingNoBOM.GetString(messageBuffer, index, count);
        }

        private static byte[] ConvertStringToByteArray(string message)
        {
            return utf8EncodingNoBOM.GetBytes(message);
        }
    }
}
