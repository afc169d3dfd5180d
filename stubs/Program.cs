// Stand-in for the outside analysis tools that the execution engines run, which can't be had here.
// It plays the APT2 tool (--use-sockets true --socket-port N [--log-file L] --arg-file F) or the
// copy-number tool (--xml-file F --console-off true --use-socket HOST:PORT), chosen by its command
// line. Its work: it counts the lines of each input-file that the job order F names.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.XPath;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The engines start the tool with no window, so Ctrl+C in the workflow's console is not
        // its to take; on Linux it shares the process group and would get it.
        Console.CancelKeyPress += (sender, e) => e.Cancel = true;
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            options[args[i]] = args[i + 1];
        }

        try
        {
            return options.ContainsKey("--use-socket") ? RunCopyNumber(options) : RunApt2(options);
        }
        catch (IOException)
        {
            // The engine closed the connection: the analysis was stopped.
            return 1;
        }
        catch (SocketException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Listens on the given port, takes one connection, and sends each report null-terminated,
    /// waiting for the engine's reply: ack goes on, die ends the tool.
    /// </summary>
    private static int RunApt2(Dictionary<string, string> options)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(options["--socket-port"]));
        listener.Start();
        using Socket socket = listener.AcceptSocket();
        listener.Stop();
        using StreamWriter log = options.TryGetValue("--log-file", out string logFile) ? new StreamWriter(logFile) : null;

        bool Report(string message)
        {
            log?.WriteLine(message);
            log?.Flush();
            socket.Send(Encoding.UTF8.GetBytes(message + "\0"));
            var reply = new byte[64];
            int length = socket.Receive(reply);
            return Encoding.ASCII.GetString(reply, 0, length).TrimEnd('\0') == "ack";
        }

        List<string> inputs = ReadInputFiles(options["--arg-file"]);
        for (int i = 0; i < inputs.Count; i++)
        {
            if (!Report(string.Format("[Progress]Reading input file {0} of {1}", i + 1, inputs.Count)))
            {
                return 2;
            }
            if (!File.Exists(inputs[i]))
            {
                Report("[Error]Input file not found: " + inputs[i]);
                return 1;
            }
            if (!Report(string.Format("[GUI]{0}: {1} lines", Path.GetFileName(inputs[i]), File.ReadLines(inputs[i]).Count())))
            {
                return 2;
            }
        }
        return 0;
    }

    /// <summary>
    /// Connects to HOST:PORT and sends frames: a 20-byte header whose first 4 bytes hold the text's
    /// length, then the ASCII text of comma-separated KEY=VALUE fields.
    /// </summary>
    private static int RunCopyNumber(Dictionary<string, string> options)
    {
        string[] endPoint = options["--use-socket"].Split(':');
        using var client = new TcpClient(endPoint[0], int.Parse(endPoint[1]));
        NetworkStream stream = client.GetStream();

        void Send(string fields, string message = null)
        {
            string text = "VERBOSITY=1" + fields + (message == null ? string.Empty : ",MSG=" + message.Replace(",", "\\,"));
            byte[] textBytes = Encoding.ASCII.GetBytes(text);
            byte[] frame = new byte[20 + textBytes.Length];
            BitConverter.GetBytes(textBytes.Length).CopyTo(frame, 0);
            textBytes.CopyTo(frame, 20);
            // The header and the text go out a moment apart, so the engine gets the frame in
            // two reads, as a stream socket may hand it over anyway.
            stream.Write(frame, 0, 20);
            Thread.Sleep(10);
            stream.Write(frame, 20, frame.Length - 20);
        }

        List<string> inputs = ReadInputFiles(options["--xml-file"]);
        Send(",VALUE=BEGIN,TOTAL=" + inputs.Count, "Analyzing input files");
        foreach (string input in inputs)
        {
            if (!File.Exists(input))
            {
                Send(string.Empty, "\nFATAL ERROR: input file not found: " + input);
                return 1;
            }
            int lines = File.ReadLines(input).Count();
            string result = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(input) + ".cychp");
            File.WriteAllText(result, string.Format("{0}\t{1}\n", Path.GetFileName(input), lines));
            Send(string.Empty, string.Format("APT-Update:{0}: {1} lines, written to CYCHP file {2}", Path.GetFileName(input), lines, result));
            Send(",VALUE=STEP");
        }
        Send(",VALUE=END");
        return 0;
    }

    /// <summary>
    /// Reads the input-file parameters of a job order; a relative path is taken from the job
    /// order's folder.
    /// </summary>
    private static List<string> ReadInputFiles(string jobOrderFile)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(jobOrderFile));
        var inputs = new List<string>();
        foreach (XPathNavigator node in new XPathDocument(jobOrderFile).CreateNavigator().Select("WorkflowStepParameters/ParameterFile/ParameterSet/Parameters/Parameter"))
        {
            if (node.GetAttribute("name", string.Empty) == "input-file")
            {
                inputs.Add(Path.Combine(folder, node.GetAttribute("currentValue", string.Empty)));
            }
        }
        return inputs;
    }
}
