// Stand-in for the MCE server, another program that is not part of this project. It speaks the
// request/response file protocol of RENMETO.Util.MCE.Client, runs nothing itself, and answers
// each command with the command it received.
using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    public static class MceServer
    {
        private const string CommandPrefix = "mce.command=";

        private static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MceServer FOLDER PORT");
                Environment.Exit(1);
            }

            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
            Serve(args[0], int.Parse(args[1]), stop.Token);
        }

        /// <summary>
        /// Creates FOLDER/PORT with server.lck in it and answers each request there until stop is
        /// cancelled.
        /// </summary>
        public static void Serve(string folder, int port, CancellationToken stop)
        {
            string path = Path.Combine(folder, port.ToString());
            string lockFile = Path.Combine(path, "server.lck");
            Directory.CreateDirectory(path);
            File.WriteAllText(lockFile, string.Empty);

            while (!stop.IsCancellationRequested)
            {
                foreach (string request in Directory.GetFiles(path, "*.request"))
                {
                    // The client marks a request read-only once it is written.
                    if ((File.GetAttributes(request) & FileAttributes.ReadOnly) == 0)
                        continue;

                    string text = File.ReadAllText(request);
                    string command = text.StartsWith(CommandPrefix) ? text.Substring(CommandPrefix.Length) : string.Empty;

                    // Written under another name and marked read-only before the rename, so the
                    // client reads only whole responses and deletes them.
                    string temp = Path.ChangeExtension(request, "tmp");
                    File.WriteAllText(temp, command + Environment.NewLine);
                    File.SetAttributes(temp, FileAttributes.ReadOnly);
                    File.Move(temp, Path.ChangeExtension(request, "response"));

                    File.SetAttributes(request, FileAttributes.Normal);
                    File.Delete(request);
                }

                stop.WaitHandle.WaitOne(100);
            }

            File.Delete(lockFile);
        }
    }
}
