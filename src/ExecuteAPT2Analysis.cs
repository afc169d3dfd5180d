using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zensaro.Core.Common;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// This execution engine runs analyses inprocess using the APT specific call APTExecuteAnalysis.  This
    /// is a blocking call, and event notification for status updates is available.
    /// </summary>
    public class ExecuteAPT2Analysis : ExecuteAPTAnalysisBase
    {
        #region Protected Methods

        /// <summary>
        /// Run the analysis synchronously.
        /// </summary>
        /// <param name="jobOrderFilePath">Path of the file with job parameters.</param>
        /// <param name="executablePath">Path of the executable file.</param>
        /// <param name="aptLogFilePath">Path of the log file.</param>
        /// <returns>The execution status at the end of analysis.  (Success or Failure)</returns>
        protected override ExecutionStatus RunAnalysis(string jobOrderFilePath, string executablePath, string aptLogFilePath)
        {
            // The abort flags are not reset here: an engine runs one job, and AbortJob may come
            // before the worker reaches this point.
            _process = null;
            Socket socket = null;

            try
            {
                // If log file not specified in job order parameters, then use path to job order, with .log extension
                List<KeyValuePair<string, string>> jobParameters = ReadJobOrderFile(jobOrderFilePath);
                string logFilePath = string.Empty;
                foreach (KeyValuePair<string, string> parameter in jobParameters)
                {
                    // Only the first log-file parameter counts; a match on the name ignores case.
                    if (parameter.Key.Equals("log-file", StringComparison.OrdinalIgnoreCase))
                    {
                        logFilePath = parameter.Value;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(logFilePath))
                {
                    // Without a log-file parameter the log sits beside the job order file; the
                    // aptLogFilePath argument is not used here.
                    logFilePath = System.IO.Path.ChangeExtension(jobOrderFilePath, Resource.APTLogExt);
                }

                // The port is released before the tool binds it, so another program could take it
                // in between.
                int port = GetFreePort();

                // Holds the lock while the process starts so that the timeout thread never sees a
                // half-built process.
                lock (_lockObject)
                {
                    _process = new Process();
                    _process.StartInfo.FileName = executablePath;
                    // Quotes are stripped from both paths so they cannot end the quoted argument
                    // early. Example: port 5000 gives "--use-sockets true --socket-port 5000
                    // --log-file "x.log" --arg-file "job.xml" ".
                    string args = string.Format("--use-sockets true --socket-port {0}{1} --arg-file \"{2}\" ",
                        port,
                        (string.IsNullOrWhiteSpace(logFilePath) ? string.Empty : " --log-file \"" + logFilePath.Replace("\"", string.Empty) + "\""),
                        jobOrderFilePath.Replace("\"", string.Empty));
                    _process.StartInfo.Arguments = args;
                    _process.StartInfo.CreateNoWindow = true;
                    _process.StartInfo.UseShellExecute = false;
                    _process.Start();
                    // Gives the tool a second to open its socket before we connect; a tool that
                    // has already exited in that time is judged only by its exit code.
                    System.Threading.Thread.Sleep(1000);

                    if (_process.HasExited)
                    {
                        return _process.ExitCode == 0 ? ExecutionStatus.Complete : ExecutionStatus.Failed;
                    }
                }

                var ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                socket.Connect(ep);

                // Replies are null-terminated, like the messages the tool sends.
                Byte[] acknowledgeMessage = new byte[] { (byte)'a', (byte)'c', (byte)'k', 0x0 };
                Byte[] dieMessage = new byte[] { (byte)'d', (byte)'i', (byte)'e', 0x0 };

                Byte[] receiveBuff = new Byte[1024];

                int bytesReceived = 0;
                while ((bytesReceived = socket.Receive(receiveBuff)) > 0)
                {
                    // The last byte of each read is dropped as the null terminator; one read is
                    // treated as one whole message.
                    string message = Encoding.UTF8.GetString(receiveBuff, 0, bytesReceived - 1);

                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        int closeIndex = message.IndexOf(']');
                        string[] messageTypes;
                        string messageText;

                        // Example: "[Error,GUI]disk full" gives the types Error and GUI and the
                        // text "disk full".
                        if (message[0] == '[' && closeIndex > 0)
                        {
                            // Leading [ indicates that there are supported metadata associated with the message, and bracketed list of keys.
                            messageText = message.Substring(closeIndex + 1, message.Length - closeIndex - 1);
                            messageTypes = message.Substring(1, closeIndex - 1).Split(',');
                        }
                        else
                        {
                            messageText = message;
                            messageTypes = new string[] { };
                        }

                        // Progress messages are never passed on, whatever other types they carry.
                        if (!messageTypes.Contains("Progress", StringComparer.OrdinalIgnoreCase))
                        {
                            if (messageTypes.Contains("Error", StringComparer.OrdinalIgnoreCase))
                            {
                                SendProgessStatusMessage(messageText);
                                // The latest error text becomes the status description that is
                                // reported if the job fails.
                                Status.StatusDescription = messageText;
                            }
                            else if (messageTypes.Contains("GUI", StringComparer.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(messageText))
                            {
                                SendProgessStatusMessage(messageText);
                            }
                        }

                        if (messageText.Equals("die", StringComparison.OrdinalIgnoreCase))
                        {
                            SendProgessStatusMessage("The process has been terminated.");
                            break;
                        }

                        // The abort flag is only checked after a message arrives, so a silent tool
                        // is stopped only by the timeout kill.
                        if (_aborted)
                        {
                            try
                            {
                                // Send the die message if running and abort was requested.
                                socket.Send(dieMessage);
                                break;
                            }
                            catch
                            {
                                // if send fails, process has exited and just exit the loop.
                                break;
                            }
                        }

                        try
                        {
                            // Every message is acknowledged; a failed send is ignored and the next
                            // Receive ends the loop.
                            socket.Send(acknowledgeMessage);
                        }
                        catch
                        {
                        }
                    }
                }

                // Locks the process object itself, not _lockObject, so this does not block the
                // timeout thread's kill.
                lock (_process)
                {
                    if (_aborted)
                    {
                        SendProgessStatusMessage("Aborted");
                        return ExecutionStatus.Canceled;
                    }

                    try
                    {
                        _process.WaitForExit();
                        // Waits for the tool to exit after its socket closes; the exit code sets
                        // Complete or Failed.
                        return _process.ExitCode == 0 ? ExecutionStatus.Complete : ExecutionStatus.Failed;
                    }
                    catch
                    {
                        return ExecutionStatus.Failed;
                    }
                }
            }
            catch (Exception ex)
            {
                // The forced kill from the timeout thread breaks the socket, and that exception is
                // reported as a cancellation.
                if (_aborted && _forceKill)
                {
                    SendProgessStatusMessage("Aborted");
                    return ExecutionStatus.Canceled;
                }

                SendProgessStatusMessage(ex.Message);
                // Rethrows so the base worker logs the error and marks the job Failed.
                throw;
            }
            finally
            {
                lock (_lockObject)
                {
                    if (_process != null)
                    {
                        try
                        {
                            // Any tool still running when this method ends is killed, on success,
                            // failure or abort alike.
                            if (!_process.HasExited)
                            {
                                _process.Kill();
                            }
                        }
                        catch
                        {
                        }
                        // Cleared under the lock so that the timeout thread finds nothing to kill
                        // after cleanup.
                        _process = null;
                    }
                }

                if (socket != null)
                {
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static int GetFreePort()
        {
            // Port 0 makes the operating system choose a free loopback port.
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Abort the job.  This call must wait for the analysis to abort.  Once the analysis has completed aborting the OnAnalysisComplete event will be triggered.
        /// </summary>
        public override void AbortJob()
        {
            // Only the first call does anything; repeated calls neither send the message again nor
            // start another timer.
            if (!_aborted)
            {
                _aborted = true;
                SendProgessStatusMessage("Aborting");

                // Meant to be fire and forget
                System.Threading.Thread aThread = new System.Threading.Thread(new System.Threading.ThreadStart(TimeoutThread_DoWork));
                // A background thread does not keep the process alive if the application exits
                // during the wait.
                aThread.IsBackground = true;    // Don't need to try to close the thread, let it run and then exit whenever.
                aThread.Start();
            }
        }

        /// <summary>
        /// Times out the job and attempts to force the process to die.
        /// </summary>
        private void TimeoutThread_DoWork()
        {
            try
            {
                // Gives the tool TIMEOUT_TIME ms (10 s) to stop after the die message before it is
                // killed.
                System.Threading.Thread.Sleep(TIMEOUT_TIME);

                lock (_lockObject)
                {
                    if (_process != null && !_process.HasExited)
                    {
                        // Set before Kill so that the socket error that follows is reported as a
                        // cancellation, not a failure.
                        _forceKill = true;
                        _process.Kill();
                    }
                }
            }
            catch
            {
            }
        }

        private static List<KeyValuePair<string, string>> ReadJobOrderFile(string jobOrderFilePath)
        {
            XPathDocument doc = new XPathDocument(jobOrderFilePath);
            XPathNavigator nav = doc.CreateNavigator();
            // Each Parameter element gives a name/currentValue pair; a missing attribute reads as
            // an empty string.
            XPathNodeIterator nodeSet = nav.Select("WorkflowStepParameters/ParameterFile/ParameterSet/Parameters/Parameter");
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>(nodeSet.Count);

            foreach (XPathNavigator node in nodeSet)
            {
                list.Add(new KeyValuePair<string, string>(node.GetAttribute("name", string.Empty), node.GetAttribute("currentValue", string.Empty)));
            }

            return list;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Milliseconds between an abort request and the forced kill.
        /// </summary>
        private const int TIMEOUT_TIME = 10000;

        private volatile bool _aborted;         // volatile in case the job could abort early and the main function checks once before the worker sets
        private volatile bool _forceKill;
        private Process _process;
        private object _lockObject = new object();

        #endregion
    }
}
