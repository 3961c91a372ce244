/*
 * Sends one UTF-16 string to a named pipe server and waits for a single message-mode reply, which
 * it returns as a string. Each call opens, uses and disposes its own connection, so the instance
 * keeps only the pipe and server names. Any exception, including a connect timeout, is caught and
 * reported as a false return with an empty reply.
 */
using System;
using System.Text;

using System.IO.Pipes;
using System.Threading;

namespace RENMETO.Util
{
    public class KcNamedPipeClient
    {
        private string _pipeName;
        private string _serverName;

        /// <summary>
        /// The default "." names the local machine.
        /// </summary>
        public KcNamedPipeClient(string pipeName, string serverName = ".")
        {
            _pipeName = pipeName;
            _serverName = serverName;
        }

        public bool SendMessage(string strmsg, out string strReply)
        {
            bool result = false;
            strReply = string.Empty;
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(_serverName,
                    _pipeName, PipeDirection.InOut))
                {
                    // Waits up to 2000 ms for the server, and a timeout throws into the catch.
                    // ReadMode is set only after this point because the stream must be connected
                    // first.
                    pipeClient.Connect(2000);
                    pipeClient.ReadMode = PipeTransmissionMode.Message;

                    byte[] buffer = Encoding.Unicode.GetBytes(strmsg);

                    pipeClient.Write(buffer, 0, buffer.Length);
                    pipeClient.Flush();

                    // A reply longer than 2048 bytes is read on into a larger buffer.
                    byte[] readBuff = new byte[2048];
                    int readLength;
                    // Polls every 100 ms while reads return zero bytes and the server stays
                    // connected. If the server disconnects, readLength stays 0 and no reply is
                    // set.
                    while ((readLength = pipeClient.Read(readBuff, 0, 2048)) == 0 && pipeClient.IsConnected)
                        Thread.Sleep(100);
                    while (readLength != 0 && !pipeClient.IsMessageComplete)
                    {
                        Array.Resize(ref readBuff, readBuff.Length + 2048);
                        readLength += pipeClient.Read(readBuff, readLength, 2048);
                    }
                    if (readLength != 0)
                    {
                        // Drops the last two bytes, one UTF-16 character. For example, 12 bytes
                        // read give (12-2)/2 = 5 characters.
                        strReply = new string(Encoding.Unicode.GetChars(readBuff), 0, (readLength - 2) / 2);
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return result;
        }
    }
}
