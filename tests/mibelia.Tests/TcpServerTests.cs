/*
 * Checks that the TCP server keeps serving one client after another client's handler throws, and
 * that a second server cannot start on a port already in use. EchoHandler turns each read into an
 * echo, Echo sends one message and reads one reply, and the test compares the replies and the
 * logger's text.
 */
using System;
using System.Net.Sockets;
using System.Text;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class TcpServerTests
    {
        /// <summary>
        /// Answers each read with the text it got back, and throws on "boom".
        /// </summary>
        private class EchoHandler : TcpConnectionHandler
        {
            public override object Clone() => new EchoHandler();
            public override void OnAcceptConnection(TCPConnectionState conn) { }
            public override void OnDropConnection(TCPConnectionState conn) { }

            /// <summary>
            /// Drains whatever data is available in chunks of up to 64 bytes. The text reaches
            /// processFunc before the boom check, so even the failing read is passed on before the
            /// exception leaves the handler.
            /// </summary>
            public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, getViewModeDelegate getViewModeFunc, Logger logger)
            {
                byte[] buffer = new byte[64];
                while (conn.AvailableData > 0)
                {
                    int read = conn.Read(buffer, 0, buffer.Length);
                    string text = Encoding.ASCII.GetString(buffer, 0, read);
                    processFunc(text);
                    if (text == "boom")
                        throw new InvalidOperationException("handler failed");
                    conn.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Sends the text, then does a single read of at most 64 bytes, so a reply split across
        /// reads would come back cut short. A read of 0 bytes, as when the server closes the
        /// connection, gives an empty string.
        /// </summary>
        private static string Echo(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            byte[] reply = new byte[64];
            int read = stream.Read(reply, 0, reply.Length);
            return Encoding.ASCII.GetString(reply, 0, read);
        }

        [Fact]
        public void AClientWhoseHandlerThrowsIsDroppedWhileAnotherIsStillServed()
        {
            Logger logger = new Logger();
            TcpServer server = new TcpServer(new EchoHandler(), "127.0.0.1", 47950, 10, s => { }, null, null, logger);
            Assert.True(server.Start());
            // This uses the same address and port as the running server, so Start is expected to
            // return false.
            Assert.False(new TcpServer(new EchoHandler(), "127.0.0.1", 47950, 10, s => { }, null, null, logger).Start());

            using (TcpClient good = new TcpClient("127.0.0.1", 47950))
            using (TcpClient bad = new TcpClient("127.0.0.1", 47950))
            {
                good.ReceiveTimeout = bad.ReceiveTimeout = 10000;
                Assert.Equal("hello", Echo(good.GetStream(), "hello"));
                Assert.Equal("", Echo(bad.GetStream(), "boom"));
                Assert.Equal("again", Echo(good.GetStream(), "again"));
            }
            Assert.Contains("dropped a client --> handler failed", logger.LogText);
        }
    }
}
