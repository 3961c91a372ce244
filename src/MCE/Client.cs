/*
 * Exchanges messages through files with a process that watches a directory named by the base path
 * plus the port. Presence is signalled only by a server.lck file there. SendMessage polls for that
 * file every 100 ms, then writes a uniquely named .request file holding the prefix plus the
 * message, and polls for a .response file with the same name, returning its first line. A single
 * Stopwatch spans both waits, so the timeout bounds the whole exchange; a timeout of -1 waits
 * forever.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RENMETO.Util.MCE
{
    public class Client
    {
        private readonly string _path;
        private readonly int    _port;
        /// <summary>
        /// Prepended to every request body, so the other side receives "mce.command=" followed by
        /// the message.
        /// </summary>
        private readonly string _commandPrefix = "mce.command=";

        public Client(string path, int port)
        {
            this._path = path;
            this._port = port;
        }

        public string MCEPath
        {
            get
            {
                // For example, path C:\mce and port 5000 give C:\mce\5000.
                return Path.Combine(_path, _port.ToString());
            }
        }
 
        public bool Connect()
        {
            // Only checks that the lock file exists; no connection is opened.
            if (!File.Exists(Path.Combine(MCEPath, "server.lck")))
                return false;

            return true;
        }

        public bool SendMessage(string message)
        {
            string response;

            // Passes -1, so these overloads block indefinitely if the lock file or the response
            // never appears.
            return SendMessage(message, out response, -1);
        }

        public bool SendMessage(string message, out string response)
        {
            return SendMessage(message, out response, -1);
        }

        public bool SendMessage(string message, out string response, TimeSpan timeout)
        {
            // The cast truncates fractional milliseconds; a TimeSpan of exactly -1 ms therefore
            // means wait forever.
            return SendMessage(message, out response, (long)timeout.TotalMilliseconds);
        }

        public bool SendMessage(string message, out string response, long timeout)
        {
            try
            {
                var sw = Stopwatch.StartNew();

                while(timeout == -1 || sw.ElapsedMilliseconds < timeout)
                {
                    if (Connect())
                        break;

                    System.Threading.Thread.Sleep(100);
                }

                // Re-checks the elapsed time to tell a break on Connect apart from the wait
                // running out.
                if (timeout != -1 && sw.ElapsedMilliseconds >= timeout)
                {
                    response = string.Empty;
                    return false;
                }

                string requestFile = Path.Combine(MCEPath, Guid.NewGuid().ToString());
                // The GUID string contains no dot, so ChangeExtension simply appends it, giving
                // <guid>.request.
                requestFile = Path.ChangeExtension(requestFile, "request");
                using (StreamWriter writer = new StreamWriter(requestFile))
                {
                    writer.Write(_commandPrefix + message);
                }

                // The read-only and archive attributes are set only after the writer has been
                // closed and the full request is on disk.
                File.SetAttributes(requestFile, FileAttributes.ReadOnly | FileAttributes.Archive);

                // The reply is expected under the same GUID with the extension changed to
                // .response.
                string responseFile = Path.ChangeExtension(requestFile, "response");
                while (timeout == -1 || sw.ElapsedMilliseconds < timeout)
                {
                    if (File.Exists(responseFile))
                    {
                        using (StreamReader reader = new StreamReader(responseFile))
                        {
                            // Only the first line is returned; an empty response file yields null.
                            response = reader.ReadLine();
                        }

                        // A response is deleted only if it is marked read-only, and File.Delete
                        // fails on read-only files, so the flag is cleared first; otherwise the
                        // file stays.
                        if ((File.GetAttributes(responseFile) & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(responseFile, FileAttributes.Normal);
                            File.Delete(responseFile);
                        }

                        return true;
                    }

                    System.Threading.Thread.Sleep(100);
                }

                // On timeout the request file is left in the directory.
                response = string.Empty;
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
