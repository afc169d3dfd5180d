/*
 * Runs an external analysis tool as a child process and relays its progress to caller-supplied
 * delegates over a loopback TCP connection. Analyze opens a listener on a port the system picks,
 * begins an asynchronous accept, passes that port to the process and blocks until the process
 * exits. The accept callback reads length-prefixed frames on another thread, splits each into
 * comma-separated key=value fields and dispatches them to the four delegates. SocketInteropArgs
 * carries the state both threads share: IsProcessRunning tells the reader when to stop waiting,
 * and ReaderFinished tells Analyze that reading is over.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using Zensaro.AnalysisInterop;
using Zensaro.AnalysisInterop.MessageCallBackInterop;
using Zensaro.AnalysisInterop.ProgressCallBackInterop;

namespace Zensaro.WorkflowFramework
{
    public class NewSocketInterop
    {
        #region Public APIs

        /// <summary>
        /// This interface will analyze the CYTO CN/LOH file
        /// </summary>
        public bool Analyze(string jobOrderFile, string logFile,
                        AddStatusMessage addStatusMessage,
                        SetProgressCount setProgressCount,
                        StepProgress stepProgress,
                        TerminateProgress terminateProgress)
        {
            // Declared outside the try so the finally block can release whatever was created
            // before a failure.
            TcpListener server = null;
            Process AnalysisProcess = null;
            SocketInteropArgs socketInteropArgs = null;
            IAsyncResult accept = null;

            try
            {
                server = GetNewOpenTcpListener();
                server.Start();

                socketInteropArgs = new SocketInteropArgs(server, jobOrderFile, logFile, addStatusMessage,
                            setProgressCount, stepProgress, terminateProgress);
                socketInteropArgs.IsProcessRunning = true;

                // Registered before the process starts, so the callback runs as soon as the tool
                // connects; the args object reaches it as AsyncState.
                accept = server.BeginAcceptTcpClient(new AsyncCallback(OnTcpClientAcceptedCallback), socketInteropArgs);

                addStatusMessage("Waiting for connection");

                // Read after Start, because the listener was created with port 0 and only gets its
                // real port once started.
                var port = ((IPEndPoint)server.LocalEndpoint).Port;
                AnalysisProcess = new Process();
                AnalysisProcess.StartInfo.FileName = @"C:\Program Files\Zensaro\ChAS\apt-copynumber-cyto.exe";
                // Quotes are stripped so the path cannot close the quoted argument early; a null
                // path becomes an empty one.
                AnalysisProcess.StartInfo.Arguments = string.Format("--xml-file \"{0}\" --console-off true --use-socket 127.0.0.1:{1}", (jobOrderFile ?? string.Empty).Replace("\"", string.Empty), port);
                AnalysisProcess.StartInfo.CreateNoWindow = true;
                AnalysisProcess.StartInfo.UseShellExecute = false;
                AnalysisProcess.Start();

                // Cancellation from a callback only closes the connection in the reader; this wait
                // still lasts until the process exits.
                AnalysisProcess.WaitForExit();
                return (AnalysisProcess.ExitCode == 0);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Clearing the flag lets the reader loop end once no more bytes are available.
                if (socketInteropArgs != null)
                {
                    socketInteropArgs.IsProcessRunning = false;
                }
                if (accept != null && (accept.IsCompleted || server.Pending()))
                {
                    // The tool connected: its messages are read to the end before the listener
                    // stops, which would drop a connection not yet accepted, and before Analyze
                    // returns.
                    socketInteropArgs.ReaderFinished.WaitOne();
                }
                if (server != null)
                {
                    try
                    {
                        server.Stop();
                    }
                    catch
                    {
                    }
                }
                // Covers paths where an exception left the process running; Dispose then releases
                // its handle.
                if (AnalysisProcess != null)
                {
                    try
                    {
                        // HasExited throws when the process never started.
                        if (!AnalysisProcess.HasExited)
                        {
                            AnalysisProcess.Kill();
                        }
                    }
                    catch
                    {
                    }
                    AnalysisProcess.Dispose();
                }
            }
            
            // Reached only after an exception was swallowed by the catch above.
            return false;
        }   

        private static void OnTcpClientAcceptedCallback(IAsyncResult ar)
        {
            SocketInteropArgs args = (SocketInteropArgs)ar.AsyncState;
            TcpClient client = null;

            try
            {
                // Throws if the listener was stopped before any connection; the outer catch takes
                // it and the finally still signals ReaderFinished.
                client = args.Server.EndAcceptTcpClient(ar);
                args.AddStatusMessageHandler("Connection Found");
                byte[] pending = new byte[0];

                do
                {
                    try
                    {
                        // Checking Available first keeps Read from blocking while the tool is
                        // quiet.
                        if (client.Available > 0)
                        {
                            var stream = client.GetStream();
                            // The bytes of a frame cut off at the end of the last read go first.
                            var bytes = new byte[pending.Length + client.ReceiveBufferSize];
                            Array.Copy(pending, bytes, pending.Length);
                            // Example: 6 pending bytes plus 100 read give length 106; if
                            // ProcessMessages returns 96, the last 10 bytes become the new pending
                            // buffer.
                            int length = pending.Length + stream.Read(bytes, pending.Length, client.ReceiveBufferSize);
                            int processed = ProcessMessages(args, bytes, 0, length);
                            pending = new byte[length - processed];
                            Array.Copy(bytes, processed, pending, 0, pending.Length);
                        }

                        // The short sleep keeps the polling loop from spinning while waiting for
                        // data.
                        System.Threading.Thread.Sleep(1);
                    }
                    catch (Exception)
                    {
                        // Any failure ends reading, including the OperationCanceledException
                        // thrown when a delegate asks to stop.
                        break;
                    }
                } while (client.Available > 0 || args.IsProcessRunning && client.Connected);
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (client != null)
                    {
                        client.Close();
                    }
                }
                catch
                {
                }
                // Signaled on every exit path, so Analyze's wait in its finally block always ends.
                args.ReaderFinished.Set();
            }
        }

        #endregion

        #region Private Helper Methods
        /// <summary>
        /// Bundles the listener and the delegates with the state shared between Analyze and the
        /// reader thread.
        /// </summary>
        private class SocketInteropArgs
        {
            public readonly TcpListener Server;
            public readonly string JobOrderFile;
            public readonly string LogFile;
            public readonly AddStatusMessage AddStatusMessageHandler;
            public readonly SetProgressCount SetProgressCountHandler;
            public readonly StepProgress StepProgressHandler;
            public readonly TerminateProgress TerminateProgressHandler;

            public bool IsProcessRunning { get; set; }
            /// <summary>
            /// Starts unsignaled; only the reader's finally block sets it.
            /// </summary>
            public readonly System.Threading.ManualResetEvent ReaderFinished = new System.Threading.ManualResetEvent(false);

            public SocketInteropArgs(TcpListener server, string jobOrderFile, string logFile, AddStatusMessage addStatusMessage,
                        SetProgressCount setProgressCount,
                        StepProgress stepProgress,
                        TerminateProgress terminateProgress)
            {
                this.Server = server;
                this.JobOrderFile = jobOrderFile;
                this.LogFile = logFile;
                this.AddStatusMessageHandler = addStatusMessage;
                this.SetProgressCountHandler = setProgressCount;
                this.StepProgressHandler = stepProgress;
                this.TerminateProgressHandler = terminateProgress;
            }
        }

        private static int ProcessMessages(SocketInteropArgs args, byte[] bytes, int startIndex, int totalLength)
        {
            // Each frame is a 20-byte header, with a 4-byte length in machine byte order at its
            // start, then the text. Example: a length of 10 makes the next frame start 30 bytes
            // on. Returns where the bytes not yet processed start.
            if (startIndex + 20 < totalLength)
            {
                // Example: header bytes 0A 00 00 00 read as a length of 10 on little-endian
                // hardware.
                int messageLength = BitConverter.ToInt32(bytes, startIndex);

                // A frame cut off at the end of a read is left for the next read.
                if (startIndex + 20 + messageLength > totalLength)
                {
                    return startIndex;
                }

                // Decoded as ASCII, so bytes above 127 come out as question marks.
                string message = Encoding.ASCII.GetString(bytes, startIndex + 20, messageLength);

                InterpretMessage(args, message);

                // Recurses once per complete frame in the buffer, returning the offset after the
                // last whole frame.
                return ProcessMessages(args, bytes, startIndex + 20 + messageLength, totalLength);
            }
            return startIndex;
        }

        private static void InterpretMessage(SocketInteropArgs args, string s)
        {
            // Escaped commas are swapped for a placeholder so the split keeps them; only MSG
            // restores them. Example: "MSG=a\,b,VERBOSITY=1" yields the message text "a,b".
            s = s.Replace("\\,", "&*~");

            string[] messageParameters = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            string messageText = null;
            string valueText = null;

            // -1 marks a field that was absent; int.Parse throws on non-numeric text, which ends
            // reading in the callback loop.
            int totalValue = -1;
            int verbosity = -1;

            for (int i = 0; i < messageParameters.Length; i++)
            {
                string messageParam = messageParameters[i].TrimEnd(new char[] { ',' });

                if (messageParam.StartsWith("MSG="))
                {
                    messageText = messageParam.Substring(4).Replace("&*~", ",");
                }
                else if (messageParam.StartsWith("TOTAL="))
                {
                    totalValue = int.Parse(messageParam.Substring(6));
                }
                else if (messageParam.StartsWith("VALUE="))
                {
                    valueText = messageParam.Substring(6);
                }
                else if (messageParam.StartsWith("VERBOSITY="))
                {
                    verbosity = int.Parse(messageParam.Substring(10));
                }
            }

            // Messages with no VERBOSITY field, or a value of zero or below, are dropped.
            if (verbosity > 0)
            {
                // VALUE picks the branch, and MSG is sent as text only when no progress branch
                // applies. Example: VALUE=BEGIN without TOTAL falls through to
                // AddStatusMessageHandler if MSG is present.
                if (valueText == "BEGIN" && totalValue > -1)
                {
                    args.SetProgressCountHandler(totalValue, messageText);
                }
                else if (valueText == "STEP")
                {
                    // A false return asks the analysis to stop: the reader loop catches this and
                    // closes the connection.
                    if (!args.StepProgressHandler())
                    {
                        throw new OperationCanceledException();
                    }
                }
                else if (valueText == "END")
                {
                    args.TerminateProgressHandler();
                }
                else if (messageText != null)
                {
                    // A false return from the delegate means stop, handled the same way as for
                    // STEP.
                    if (!args.AddStatusMessageHandler(messageText))
                    {
                        throw new OperationCanceledException();
                    }
                }
            }
        }

        private static TcpListener GetNewOpenTcpListener()
        {
            // Port 0 asks the system for any free loopback port when the listener starts.
            return new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
        }

        #endregion
    }
}
