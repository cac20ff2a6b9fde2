/*
 * Checks the remote scraping session client against a ScrapingServer on a free loopback port,
 * serving the sessions folder copied beside the test binaries. xUnit builds a new instance for
 * each test, so the constructor and Dispose give every test a server of its own, and connection
 * counts never carry over between tests. Most tests connect through StartSession. One test scripts
 * a bare TcpListener peer to send a reply the server never sends.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Velrofen.Stubs;
using Xunit;

namespace Velrofen.Tests
{
    /// <summary>
    /// One test a job of the library, each against a stand-in server of its own on a free port,
    /// serving the shipped stubs/sessions folder.
    /// </summary>
    public class RemoteScrapingSessionTests : IDisposable
    {
        private const System.String SessionName = "Bookshop.Prices";
        private readonly ScrapingServer server;

        public RemoteScrapingSessionTests()
        {
            // Port 0 lets the system pick a free port, which Port reads back after Start. Using
            // the base directory finds the sessions folder whatever the working directory is.
            server = new ScrapingServer(0, System.IO.Path.Combine(AppContext.BaseDirectory, "sessions"));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        private RemoteScrapingSession StartSession()
        {
            return new RemoteScrapingSession(SessionName, "localhost", server.Port);
        }

        [Fact]
        public void StartsNamedSessionAndRefusesUnknownOrUnreachable()
        {
            RemoteScrapingSession session = new RemoteScrapingSession();
            session.Initialize(SessionName, "localhost", server.Port);
            Assert.False(session.SessionTimedOut);

            Assert.Throws<RemoteScrapingSessionException>(() => new RemoteScrapingSession("No.Such.Session", "localhost", server.Port));

            // Starting and then stopping a listener on port 0 yields a port that has just been
            // free and now has nobody listening, so connecting there is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            System.Int32 freePort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Throws<SocketException>(() => new RemoteScrapingSession(SessionName, "localhost", freePort));
        }

        [Fact]
        public void RelayedScrapeGivesDecodedRecordsOfThePage()
        {
            // The server keeps only the name before the second '#', so "ignored" is dropped, and
            // it answers DS# followed by the records.
            DataSet books = (DataSet)StartSession().RelayCommand("SCRAPE#" + SessionName + "#ignored");

            Assert.Equal(3, books.NumDataRecords);
            // The server escapes each value with Uri.EscapeDataString, so the '&' and '=' inside
            // these titles survive the pair separators, and the client must decode them.
            Assert.Equal("Salt & Pepper", books[0, "Title"]);
            Assert.Equal("12.50 EUR", books[0, "Price"]);
            Assert.Equal("A=B", books[1, "Title"]);
            Assert.Equal("7.00 EUR", books[1, "Price"]);
            Assert.Equal("Tea for Two", books[2, "Title"]);
            Assert.Equal("9.95 EUR", books[2, "Price"]);
        }

        [Fact]
        public async System.Threading.Tasks.Task RelayedRecordReplyGivesDecodedDataRecord()
        {
            // The stand-in never answers DR#, so a peer in the test sends one such reply.
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            RemoteScrapingSession session = new RemoteScrapingSession("localhost", ((IPEndPoint)peer.LocalEndpoint).Port);
            using (TcpClient client = peer.AcceptTcpClient())
            {
                // The peer answers on a task because RelayCommand blocks until the reply arrives.
                System.Threading.Tasks.Task answer = System.Threading.Tasks.Task.Run(() =>
                {
                    System.IO.StreamReader reader = new System.IO.StreamReader(client.GetStream());
                    Assert.Equal("SCRAPE#Any", reader.ReadLine());
                    System.Byte[] reply = System.Text.Encoding.ASCII.GetBytes("DR#a=1&b=x%20y\n");
                    client.GetStream().Write(reply, 0, reply.Length);
                });
                DataRecord record = (DataRecord)session.RelayCommand("SCRAPE#Any");
                await answer;

                Assert.Equal("1", record["a"]);
                Assert.Equal("x y", record["b"]);
            }
            peer.Stop();
        }

        [Fact]
        public void ScrapesStartedSessionAndLazyScrapeGivesNothing()
        {
            RemoteScrapingSession unstarted = new RemoteScrapingSession("localhost", server.Port);
            // Without a started session, SCRAPE with an empty name gets an ER# reply, which
            // surfaces as this exception.
            Assert.Throws<RemoteScrapingSessionException>(() => unstarted.Scrape());

            RemoteScrapingSession session = StartSession();
            session.Scrape();
            Assert.IsType<DataSet>(session.RelayCommand("SCRAPE#"));
            session.LazyScrape = true;
            // With lazy scrape on, the server replies with an empty line, which comes back as
            // null.
            Assert.Null(session.RelayCommand("SCRAPE#"));
        }

        [Fact]
        public void StateVariableIsSetAndRead()
        {
            RemoteScrapingSession session = StartSession();
            session.SetVariable("Greeting", "hello world");

            Assert.Equal("hello world", session.GetVariable("Greeting"));
            // GETVAR of an unknown name replies with an empty line.
            Assert.Null(session.GetVariable("Unset"));
        }

        [Fact]
        public void SessionTimesOutAfterItsTimeout()
        {
            RemoteScrapingSession session = StartSession();
            // The server drops the session once more than Timeout milliseconds pass since the last
            // call. TIMEDOUT does not refresh that time, so asking does not keep the session
            // alive.
            session.Timeout = 200;
            Assert.False(session.SessionTimedOut);

            Thread.Sleep(500);
            Assert.True(session.SessionTimedOut);
        }

        [Fact]
        public void StoppedSessionIsGone()
        {
            RemoteScrapingSession session = StartSession();
            session.StopServer();

            // STOP clears the session, so TIMEDOUT answers true and a scrape without a name fails.
            Assert.True(session.SessionTimedOut);
            Assert.Throws<RemoteScrapingSessionException>(() => session.Scrape());
        }

        [Fact]
        public void CharacterSetCarriesNonAsciiText()
        {
            RemoteScrapingSession session = StartSession();
            session.SetVariable("City", "Zürich");
            // The server passes bytes through as Latin-1, so text survives only once both ends of
            // the client use the same character set.
            Assert.NotEqual("Zürich", session.GetVariable("City"));

            session.SetCharacterSet("UTF-8");
            session.SetVariable("City", "Zürich");
            Assert.Equal("Zürich", session.GetVariable("City"));
        }

        [Fact]
        public void DisconnectEndsTheConnection()
        {
            RemoteScrapingSession session = StartSession();
            Assert.Equal(1, server.OpenConnections);
            Assert.Equal("1.6", session.Version);

            session.Disconnect();
            Stopwatch waited = Stopwatch.StartNew();
            // The server decrements its count only when its serving thread reads the end of the
            // stream, after Disconnect returns, so the test polls for up to five seconds.
            while (server.OpenConnections > 0 && waited.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(0, server.OpenConnections);
        }
    }
}
