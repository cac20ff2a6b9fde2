using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Velrofen
{
	/// <summary>
	/// Indicates that an error occurred when communicating with a screen-scraper server.
	/// </summary>
	public class RemoteScrapingSessionException : System.Exception
	{
		private static System.String defaultMsg = "An error connecting with or interacting with the screen-scraper server has occurred.";

        /// <summary>
        /// Creates a new RemoteScrapingSessionException with the default error message:<p />
        /// An error connecting with or interacting with the screen-scraper server has occurred.
        /// </summary>
		public RemoteScrapingSessionException()
			: base(defaultMsg)
        {}
        /// <summary>
        /// Creates a new RemoteScrapingSessionException with the given error message
        /// </summary>
        /// <param name="errorMsg">Descriptive message about the error</param>
		public RemoteScrapingSessionException(System.String errorMsg)
			: base(errorMsg)
		{}
	}

    /// <summary>
    /// Provides a client that communicates with a remote screen-scraper server
    /// so that it can instantiate a scraping session on that server.<p />
    /// 
    /// Invoking methods on this class sends commands over a TCP socket with all
    /// information necessary to instantiate a scraping session on the
    /// screen-scraper server. This class also provides means for the program using
    /// this class to communicate with <code>ScrapingSession</code> objects on the 
    /// screen-scraper server to indicate to those sessions when data should be 
    /// scraped, when state variables should be set and get information from the 
    /// session, and when the remote session should close. This class also provides
    /// means to set the time of inactivity between calls to a scraping session on 
    /// the screen-scraper server before it dies, among other things.
    /// </summary>
    /// <example>
    /// Here is how to use this class:<p />
    /// <code>
    ///     Velrofen.RemoteScrapingSession marketWatch = new Velrofen.RemoteScrapingSession("Toy.Dot.Com");<br />
    ///     Velrofen.DataSet etoysStockPrice =<br />
    ///         (Velrofen.DataSet)marketWatch.RelayCommand("SCRAPE#Stockquote.Ticker#ETOYQ");<br />
    ///     for(System.Int32 i=0; i&lt;etoysStockPrice.NumDataRecords; ++i)<br />
    ///     {<br />
    ///         System.String currentPrice = etoysStockPrice[i, "CurrentPrice"];<br />
    ///         System.String lastTrade = etoysStockPrice[i, "LastTrade"];<br />
    ///         System.Console.WriteLine("The current price of Etoys stock is " + currentPrice);<br />
    ///         System.Console.WriteLine("The last trade of Etoys stock occurred at " + lastTrade);<br />
    ///         marketWatch.Disconnect();<br />
    ///     }<br />
    /// </code>
    /// </example>
	public class RemoteScrapingSession
	{
        private const System.String CMD_NEW_SCRAPINGSESSION = "SSNEW";
        private const System.String CMD_DISCONNECT = "DISCONNECT";
		private const System.String CMD_SETVARIABLE ="SETVAR";
        private const System.String CMD_GETVARIABLE = "GETVAR";
		private const System.String CMD_SCRAPE = "SCRAPE";
		private const System.String CMD_STOP = "STOP";
        private const System.String CMD_SET_TIMEOUT = "SETTIMEOUT";
        private const System.String CMD_SESSION_TIMEDOUT = "TIMEDOUT";
        private const System.String CMD_SET_LAZYSCRAPE = "SETLAZYSCRAPE";

		private const System.String COMMAND_DELIM = "#";
		/// <summary>
		/// Separates a variable name from its value in SETVAR, so a name containing this sequence
		/// would be split in the wrong place on the server.
		/// </summary>
		private const System.String PARAM_DELIM = "~!~";
		/// <summary>
		/// Reply prefixes are all three characters long, which is why RelayCommand strips them with
		/// Substring(3).
		/// </summary>
		private const System.String DATARECORD_PREFIX = "DR#";
		private const System.String DATASET_PREFIX = "DS#";
		private const System.String ERROR_PREFIX = "ER#";

        private const System.String version = "1.6";

        private Socket socket;
        /// <summary>
        /// Replacement fallbacks swap characters the encoding cannot represent for a substitute
        /// instead of throwing, so non-ASCII text is sent and read back altered rather than
        /// failing.
        /// </summary>
        private Encoding enc = Encoding.GetEncoding("ASCII", 
            new EncoderReplacementFallback(), 
            new DecoderReplacementFallback());

        /// <summary>
        /// Size of each receive chunk; a reply longer than this is read in several passes and
        /// joined.
        /// </summary>
        private System.Int32 bufferSize = 65000;

        /// <summary>
        /// Creates an object for communicating with a screen-scraper server and starts
        /// the named scraping session on that server.
        /// </summary>
        /// <param name="name">The name of the scraping session to use this object with.</param>
        /// <param name="host">Network name of the machine running screen-scraper in dot-quad notation 
        /// (such as "203.0.113.54")</param>
        /// <param name="port">Port on remote machine with which to communicate; default is 8778</param>
        public RemoteScrapingSession(System.String name, System.String host, System.Int32 port)
        {
            // The connection must exist before the SSNEW command, because RelayCommand uses the
            // socket and would throw on null.
            SetupNetworkConnection(host, port);
            RelayCommand(CMD_NEW_SCRAPINGSESSION + COMMAND_DELIM + name);
        }

        /// <summary>
        /// Creates an object for communicating with a screen-scraper server and starts
        /// the named scraping session on that server.
        /// The session communicates with port 8778 on the local machine.
        /// </summary>
        /// <param name="name">The name of the scraping session to use this object with.</param>
        public RemoteScrapingSession(System.String name)
        {
            SetupNetworkConnection("localhost", 8778);
            RelayCommand(CMD_NEW_SCRAPINGSESSION + COMMAND_DELIM + name);
        }

        /// <summary>
        /// Creates an object for communicating with a screen-scraper server and connects
        /// to it, without starting a scraping session.
        /// </summary>
        /// <param name="host">Name of the machine running screen-scraper in dot-quad notation 
        /// (such as "203.0.113.54")</param>
        /// <param name="port">Port on remote machine with which to communicate; default is 8778</param>
        public RemoteScrapingSession(System.String host, System.Int32 port)
        {
            SetupNetworkConnection(host, port);
        }

        /// <summary>
        /// Creates an object for communicating with a screen-scraper server.<p />
        /// 
        /// This constructor does not set up the network connection, this must be 
        /// done separately with the <code>Initialize()</code> method.
        /// </summary>
        public RemoteScrapingSession()
        {}

        /// <summary>
        /// Connects to a running screen-scraper server on the port that is named in
        /// the method's arguments at host name specified.
        /// </summary>
        /// <param name="host">Name of the machine running screen-scraper in dot-quad notation 
        /// (such as "203.0.113.54")</param>
        /// <param name="port">Port on remote machine with which to communicate; default is 8778</param>
        public void Initialize(System.String host, System.Int32 port)
        {
            SetupNetworkConnection(host, port);
        }

        /// <summary>
        /// Sets up a network connection with the screen-scraper server named in the given arguments,
        /// and sends an instruction to initialize and begin a scraping session on the screen-scraper server.
        /// </summary>
        /// <param name="name">The name of the scraping session to configure in screen-scraper.</param>
        /// <param name="host">Name of the machine running screen-scraper in dot-quad notation 
        /// (such as "203.0.113.54")</param>
        /// <param name="port">Port on remote machine with which to communicate; default is 8778</param>
        public void Initialize(System.String name, System.String host, System.Int32 port)
        {
            SetupNetworkConnection(host, port);
            RelayCommand(CMD_NEW_SCRAPINGSESSION + COMMAND_DELIM + name);
        }
        /// <summary>
        /// Sets up a network connection with the screen-scraper server that is on the local machine, port 8778,
        /// and sends an instruction to initialize and begin a scraping session on the screen-scraper server.
        /// </summary>
        /// <param name="name">The name of the scraping session to configure in screen-scraper.</param>
        public void Initialize(System.String name)
        {
            SetupNetworkConnection("localhost", 8778);
            RelayCommand(CMD_NEW_SCRAPINGSESSION + COMMAND_DELIM + name);
        }

        /// <summary>
        /// Tries each resolved address in turn and keeps the first that connects; a failing Connect
        /// throws out of this method instead of moving to the next address.
        /// </summary>
        private void SetupNetworkConnection(System.String host, System.Int32 port)
        {
            IPHostEntry ipHostEntry = Dns.GetHostEntry(host);

            System.String addr;
            IPEndPoint endPoint;
            Socket testSocket;
            foreach(IPAddress ipAddress in ipHostEntry.AddressList)
            {
                addr = ipAddress.ToString();
                //Match it to an IP address regular expression
                if(Regex.IsMatch(addr, @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}"))
                {
                    endPoint = new IPEndPoint(ipAddress, port);
                    testSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        testSocket.Connect(endPoint);
                    }
                    catch
                    {
                        // The failed socket is released before the error leaves this method.
                        testSocket.Close();
                        throw;
                    }
                    if(testSocket.Connected)
                    {
                        socket = testSocket;
                        break;
                    }
                }
            }
                
            // Reached with socket still null when no address matched the pattern, including when
            // DNS returns an empty list.
            if(socket==null)
            {
                throw new RemoteScrapingSessionException("Could not connect to screen-scraper.");
            }
        }

        /// <summary>
        /// Sets the character set to use for communicating with the screen-scraper server.
        /// By default it is ASCII, but can be set to any character set that is available to the serving 
        /// operating system.
        /// </summary>
        /// <param name="charSet">The name of the character set to use for encoding</param>
        public void SetCharacterSet(System.String charSet)
        {
            // Throws ArgumentException if the named encoding is not available; the previous
            // encoding stays in place in that case.
            enc = Encoding.GetEncoding(charSet,
                new EncoderReplacementFallback(), 
                new DecoderReplacementFallback());
        }

        /// <summary>
        /// Sets the character encoding to use for communicating with the screen-scraper server.
        /// By default it is ASCII, but can be set to any character set that is available to the serving
        /// operating system.
        /// </summary>
        /// <param name="charSet">The number of the character set to use for encoding</param>
        public void SetCharacterSet(System.Int32 charSet)
        {
            enc = Encoding.GetEncoding(charSet,
                new EncoderReplacementFallback(), 
                new DecoderReplacementFallback());
        }

        /// <summary>
        /// Sends a command to the connected screen-scraper machine and waits for its response,
        /// which ends with a newline character. A newline is appended to the command before it is sent.<p />
        /// 
        /// Here is how to pass a string to the server and get the extracted records back:
        /// <code>
        ///     session.RelayCommand("SCRAPE#Store.AKA.TempProduct#SourceAge=0");
        /// </code>
        /// Here the response would be a DataSet where each element is a DataRecord object.<p />
        /// 
        /// Here is how to pass a string to the server and get a String
        /// containing the server's response:
        /// <code>
        ///     string temperature = session.RelayCommand("GETVAR#TempProduct.Result_CurrentTemp");
        /// </code>
        /// </summary>
        /// <param name="cmd">Command to send to the server</param>
        /// <returns>Response from remote screen-scraper server</returns>
		public System.Object RelayCommand(System.String cmd)
        {
            // The newline ends the command for the server, and replies are likewise read until a
            // byte of value 10.
            Byte[] sendBytes = enc.GetBytes(cmd + "\n");
            Byte[] tmpBytes = new Byte[this.bufferSize];
            StringBuilder cmdResponse = new StringBuilder(30000);
            // The decoder keeps a character split across two receives until its last bytes arrive.
            Decoder decoder = enc.GetDecoder();
            Char[] tmpChars = new Char[enc.GetMaxCharCount(this.bufferSize)];
            // Bytes left over from an earlier reply would otherwise be read as the start of this
            // reply; only one buffer's worth is thrown away.
            if(this.socket.Available > 0)
            {
                //clear the buffer
                this.socket.Receive(tmpBytes);
            }
            System.Int32 numBytes = this.socket.Send(sendBytes, sendBytes.Length, SocketFlags.None);
            // The send count is not checked; the variable is reset here only to be reused for the
            // receive loop.
            numBytes = 0;
            do 
            {
                // Blocks until data arrives, since no receive timeout is set on the socket.
                numBytes = this.socket.Receive(tmpBytes, tmpBytes.Length, SocketFlags.None);
                if(numBytes == 0)
                {
                    // Zero bytes means the server closed the connection; leaving here avoids
                    // reading tmpBytes[-1] in the loop test.
                    break;
                }
                cmdResponse.Append(tmpChars, 0, decoder.GetChars(tmpBytes, 0, numBytes, tmpChars, 0));
            }  while (tmpBytes[numBytes-1] != 10);

            // Empty and very short replies, such as a bare newline, become null rather than an
            // empty string.
            if(cmdResponse.Length < 3)
            {
                return null;
            }
            if(cmdResponse.ToString().StartsWith(ERROR_PREFIX))
            {
                // Replace removes every occurrence of the prefix, not just the leading one, so an
                // error text containing "ER#" loses it too.
                System.String errorMsg = cmdResponse.ToString().Replace(ERROR_PREFIX, "").Replace("\n\n", "\n");
                throw new RemoteScrapingSessionException(errorMsg);
            }
            if (cmdResponse.ToString().StartsWith(DATARECORD_PREFIX))
            {
                // The reply's ending newline is trimmed so that it is not part of the last value;
                // values arrive URL-encoded, so none ends in a bare newline of its own.
                return DataRecordStringToHashtable(cmdResponse.ToString().Substring(3).TrimEnd('\n'));
            }
            if (cmdResponse.ToString().StartsWith(DATASET_PREFIX))
            {
                return DataSetStringToArrayOfHashtables(cmdResponse.ToString().Substring(3).TrimEnd('\n'));
            }
            // Any other reply comes back as a plain string with surrounding whitespace removed, so
            // callers cast the Object result by the command they sent.
            return cmdResponse.ToString().Trim();
        }

        /// <summary>
        /// Initiates the scraping session named at the time the constructor for this class
        /// was called to be remotely executed on the configured screen-scraper server.
        /// </summary>
        public void Scrape()
        {
            this.RelayCommand(CMD_SCRAPE + COMMAND_DELIM);
        }

        /// <summary>
        /// Closes the scraping session named at the time the constructor for this class
        /// was called remotely executed on the configured screen-scraper server.<p />
        /// 
        /// Note that this method does not close the connection (socket) being used to 
        /// communicate with the screen-scraper server; use <code>Disconnect()</code> for that.
        /// </summary>
        public void StopServer()
        {
		    RelayCommand(CMD_STOP + COMMAND_DELIM);
        }

        /// <summary>
        /// Sets a timeout for the scraping session named when the constructor for this class was called.<p />
        /// 
        /// Each time the configured screen-scraper server scrapes based on the scraping session identified
        /// by the name, its timeout is reset. When the timeout period expires with no calls to the scraping
        /// session named, the 
        /// scraping session is removed from screen-scraper's memory so that it doesn't take up any more server
        /// resources.
        /// </summary>
        /// <param name="timeout">Default is 300000, which is 5 minutes in milliseconds.</param>
        public System.Int32 Timeout
        {
            set
            {
                // The integer is sent in its decimal text form.
                this.RelayCommand(CMD_SET_TIMEOUT + COMMAND_DELIM + (value));
            }
        }

        /// <returns>True if the remote scraping session from screen-scraper has timed out and been removed,
        /// false if the session is still available.
        /// </returns>
        public System.Boolean SessionTimedOut
        {
            get
            {
                // Compares the reply with "true" exactly, so different casing or a null reply
                // gives false.
                return RelayCommand(CMD_SESSION_TIMEDOUT + COMMAND_DELIM).Equals("true");
            }
        }

        /// <summary>
        /// Sets whether the scraping session should generate results when it is executed.
        /// Setting this to false is useful if the process using this class is only interested in
        /// setting up the session (perhaps interaction with some web site), but not in extracting
        /// results from that site.
        /// </summary>
        /// <param name="lazyScrape">True to avoid extracting results when the scraping session is executed</param>
        public System.Boolean LazyScrape
        {
            set
            {
                // Boolean text is "True" or "False", with a capital letter, as sent.
                RelayCommand(CMD_SET_LAZYSCRAPE + COMMAND_DELIM + value);
            }
        }

        /// <summary>
        /// Gets the value of the state variable. If no value for the state variable is found,
        /// <code>null</code> is returned.
        /// </summary>
        /// <param name="varName">The state variable's identifier from which to retrieve a value.</param>
        /// <returns>The state variable's value or <code>null</code>  is no value can be found.</returns>
        public System.Object GetVariable(System.String varName)
        {
            return RelayCommand(CMD_GETVARIABLE + COMMAND_DELIM + varName);
        }

        /// <summary>
        /// Sets the value of a state variable. State variables can be thought of as containers that
        /// identify information.<p />
        /// 
        /// State variables are used in instances when certain information needs to be passed from one 
        /// scraping session to another. The values of any of these state variables can be set and retrieved
        /// by the procedures and extraction rules in a scraping session on the screen-scraper server, as
        /// well as the programmatic interface itself using this class.
        /// </summary>
        /// <param name="varName">The identifier for the state variable to set.</param>
        /// <param name="value">The new value of the state variable to set.</param>
		public void SetVariable(System.String varName, System.String value)
		{
			// A null value adds nothing after the delimiter, so the server receives an empty
			// value.
			RelayCommand(CMD_SETVARIABLE + COMMAND_DELIM + varName + PARAM_DELIM + value);
        }

        /// <summary>
        /// This method is to translate encoded strings from the server
        /// back into a DataRecord.<p />
        /// 
        /// This is a utility function to make structured dataRecord objects easier to read.
        /// </summary>
		private static DataRecord DataRecordStringToHashtable(System.String dataRecordStr)
		{
            // Record format is name=value pairs joined by '&', with each value URL-encoded; for
            // example "a=1&b=x%20y" gives a to "1" and b to "x y".
            char[] token = "&".ToCharArray();
			System.String[] variable = dataRecordStr.Split(token);
            DataRecord hashResponse = new DataRecord();
            token = "=".ToCharArray();
			foreach(System.String nametoken in variable)
			{
				System.String[] keyValue =  nametoken.Split(token);
				// Pairs with no '=' or with more than one are dropped without notice, so a raw '='
				// inside a value loses the whole pair.
				if(keyValue.Length == 2)
				{
					// Names are used as they arrive, without URL decoding.
					System.String name = keyValue[0];
					System.String nameValue = System.Web.HttpUtility.UrlDecode(keyValue[1]);
					// Hashtable.Add throws ArgumentException when the same name appears twice in
					// one record.
					hashResponse.Add(name, nameValue);
				}
			}
            return hashResponse;
		}

        /// <summary>
        /// This method is to translate encoded strings from the server
        /// back into a DataSet (ArrayList containing DataRecord objects).<p />
        /// 
        /// This is a utility function to make structured dataRecord objects easier to read.
        /// </summary>
		private DataSet DataSetStringToArrayOfHashtables(System.String dataSetStr)
		{
            // Records are separated by single spaces, which is why values must be URL-encoded; two
            // spaces in a row give an empty record.
            char[] token = " ".ToCharArray();
            System.String[] dataRecords = dataSetStr.Split(token);
            ArrayList al = new ArrayList();
			foreach(System.String rs in dataRecords)
			{
				// A piece with no valid pairs still becomes an empty DataRecord, so NumDataRecords
				// counts it.
				al.Add(DataRecordStringToHashtable(rs));
			}
            return new DataSet(al);
		}

        /// <summary>
        /// The version of this client.
        /// </summary>
        public System.String Version
        {
            get
            {
                return version;
            }
        }

        /// <summary>
        /// Closes the network socket ("connection") that is being used to communicate with 
        /// a running screen-scraper server. This does not effect anything on the 
        /// screen-scraper server.
        /// </summary>
        public void Disconnect()
        {
            if(this.socket!=null && this.socket.Connected)
            {
                // Shutdown before Close lets pending data be sent and tells the server neither
                // side will send more.
                this.socket.Shutdown(SocketShutdown.Both);
                this.socket.Close();
                // Connected is read after Close; when it is still true, the last Win32 error code
                // is thrown as the message.
                if(this.socket.Connected)
                {
                    System.String lastError = System.Convert.ToString(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    throw new RemoteScrapingSessionException(lastError);
                }
            }
        }
    }
}
