// Stand-in for the scraping server, which can't be had here. It speaks the line protocol that
// src/RemoteScrapingSession.cs sends and reads, and does the scraping for real: a session is a
// file <name>.txt in the sessions folder whose first line names the page and whose second line
// is a regular expression; each match is a record, its named groups the record's identifiers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Velrofen.Stubs
{
    /// <summary>
    /// Stand-in scraping server: listens on 127.0.0.1 and answers each command line with one line.
    /// </summary>
    public class ScrapingServer
    {
        private readonly TcpListener listener;
        private readonly System.String folder;
        private System.Int32 openConnections;

        /// <summary>
        /// The state that each connection keeps for itself.
        /// </summary>
        private class Connection
        {
            public System.String Session;
            public Dictionary<System.String, System.String> Variables = new Dictionary<System.String, System.String>();
            public System.Int32 Timeout = 300000;
            public System.Boolean LazyScrape;
            public DateTime LastCall = DateTime.UtcNow;
        }

        /// <summary>
        /// Creates a server for the given port (0 picks a free one) and sessions folder.
        /// </summary>
        public ScrapingServer(System.Int32 port, System.String folder)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
        }

        /// <summary>
        /// The port the server listens on once started.
        /// </summary>
        public System.Int32 Port
        {
            get
            {
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }

        /// <summary>
        /// The number of client connections that have not yet ended.
        /// </summary>
        public System.Int32 OpenConnections
        {
            get
            {
                return Volatile.Read(ref openConnections);
            }
        }

        /// <summary>
        /// Starts listening and serves each connection on a thread of its own.
        /// </summary>
        public void Start()
        {
            listener.Start();
            Thread accepting = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Interlocked.Increment(ref openConnections);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped, during or between accepts.
                }
            });
            accepting.IsBackground = true;
            accepting.Start();
        }

        /// <summary>
        /// Stops accepting connections.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    // Latin-1 maps each byte to one character and back, so any character set the
                    // client picked passes through unchanged.
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.Latin1, false);
                    Connection connection = new Connection();
                    StringBuilder line = new StringBuilder();
                    System.Int32 c;
                    while ((c = reader.Read()) != -1)
                    {
                        if (c != '\n')
                        {
                            line.Append((System.Char)c);
                            continue;
                        }
                        System.String reply;
                        try
                        {
                            reply = Answer(connection, line.ToString());
                        }
                        catch (Exception e)
                        {
                            reply = "ER#" + e.Message;
                        }
                        line.Clear();
                        Byte[] bytes = Encoding.Latin1.GetBytes(reply.Replace('\n', ' ') + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (IOException)
            {
                // The client reset the connection.
            }
            finally
            {
                Interlocked.Decrement(ref openConnections);
            }
        }

        private System.String Answer(Connection connection, System.String line)
        {
            System.Int32 delim = line.IndexOf('#');
            System.String command = delim < 0 ? line : line.Substring(0, delim);
            System.String argument = delim < 0 ? "" : line.Substring(delim + 1);
            if (connection.Session != null && (DateTime.UtcNow - connection.LastCall).TotalMilliseconds > connection.Timeout)
            {
                connection.Session = null;
            }
            if (command != "TIMEDOUT")
            {
                connection.LastCall = DateTime.UtcNow;
            }
            switch (command)
            {
                case "SSNEW":
                    if (!File.Exists(SessionFile(argument)))
                    {
                        return "ER#No scraping session named " + argument;
                    }
                    connection.Session = argument;
                    return "";
                case "SCRAPE":
                    System.String name = argument.Split('#')[0];
                    if (name.Length == 0)
                    {
                        name = connection.Session;
                    }
                    if (name == null || !File.Exists(SessionFile(name)))
                    {
                        return "ER#No scraping session to scrape: " + name;
                    }
                    System.String records = Scrape(name);
                    return connection.LazyScrape ? "" : "DS#" + records;
                case "SETVAR":
                    System.Int32 at = argument.IndexOf("~!~");
                    connection.Variables[argument.Substring(0, at)] = argument.Substring(at + 3);
                    return "";
                case "GETVAR":
                    System.String value;
                    return connection.Variables.TryGetValue(argument, out value) ? value : "";
                case "SETTIMEOUT":
                    connection.Timeout = System.Int32.Parse(argument);
                    return "";
                case "TIMEDOUT":
                    return connection.Session == null ? "true" : "false";
                case "SETLAZYSCRAPE":
                    connection.LazyScrape = System.Boolean.Parse(argument);
                    return "";
                case "STOP":
                    connection.Session = null;
                    return "";
                default:
                    return "ER#Unknown command: " + command;
            }
        }

        private System.String SessionFile(System.String name)
        {
            return Path.Combine(folder, name + ".txt");
        }

        /// <summary>
        /// Applies the session's expression to its page: records joined by spaces, each
        /// id=value pairs joined by '&amp;', every value URL-encoded.
        /// </summary>
        private System.String Scrape(System.String name)
        {
            System.String[] session = File.ReadAllLines(SessionFile(name));
            System.String page = File.ReadAllText(Path.Combine(folder, session[0]));
            Regex expression = new Regex(session[1]);
            List<System.String> records = new List<System.String>();
            foreach (Match match in expression.Matches(page))
            {
                List<System.String> pairs = new List<System.String>();
                foreach (System.String id in expression.GetGroupNames())
                {
                    if (!System.Char.IsDigit(id[0]))
                    {
                        pairs.Add(id + "=" + Uri.EscapeDataString(match.Groups[id].Value));
                    }
                }
                records.Add(System.String.Join("&", pairs));
            }
            return System.String.Join(" ", records);
        }

        /// <summary>
        /// Starts the server: dotnet run --project stubs/ScrapingServer -- [port] [sessions folder]
        /// </summary>
        public static void Main(System.String[] args)
        {
            System.Int32 port = args.Length > 0 ? System.Int32.Parse(args[0]) : 8778;
            System.String folder = args.Length > 1 ? args[1] : Path.Combine("stubs", "sessions");
            ScrapingServer server = new ScrapingServer(port, folder);
            server.Start();
            Console.WriteLine("Stand-in scraping server listening on 127.0.0.1:" + server.Port + ", sessions in " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
