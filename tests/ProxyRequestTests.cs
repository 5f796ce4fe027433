using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SharpProxyService.Tests
{
    public class ProxyRequestTests
    {
        static readonly Socket Client = Connected();

        /// <summary>
        /// ProxyRequest needs a live client socket. This connects to a throwaway listener and
        /// returns the accepted end.
        /// </summary>
        static Socket Connected()
        {
            TcpListener Listener = Net.Listen();
            Net.Send(Net.PortOf(Listener));
            return Listener.AcceptSocket();
        }

        /// <summary>
        /// Default ports are 80 for http, 21 for ftp and 443 for CONNECT. A non-numeric or
        /// out-of-range port falls back to the default, and CONNECT has an empty FileName.
        /// </summary>
        [Theory]
        [InlineData("GET http://example.test:8081/a/b?q=1 HTTP/1.1", "http", "example.test", 8081, "/a/b?q=1")]
        [InlineData("GET http://example.test/a HTTP/1.1", "http", "example.test", 80, "/a")]
        [InlineData("GET ftp://example.test/dir/f.txt HTTP/1.1", "ftp", "example.test", 21, "/dir/f.txt")]
        [InlineData("CONNECT example.test:8443 HTTP/1.1", "http", "example.test", 8443, "")]
        [InlineData("CONNECT example.test HTTP/1.1", "http", "example.test", 443, "")]
        [InlineData("GET http://example.test:port/ HTTP/1.1", "http", "example.test", 80, "/")]
        [InlineData("CONNECT example.test:99999 HTTP/1.1", "http", "example.test", 443, "")]
        [InlineData("GET ftp://example.test:x/f HTTP/1.1", "ftp", "example.test", 21, "/f")]
        public void HostPortAndFileName(string FirstLine, string Proto, string Host, int Port, string FileName)
        {
            ProxyRequest Request = new ProxyRequest(FirstLine + "\r\n\r\n", Client);
            Assert.Equal(new object[] { Proto, Host, Port, FileName }, new object[] { Request.Proto, Request.Host, Request.Port, Request.FileName });
        }

        [Fact]
        public void RepeatedHeadersJoinedAndContentLengthCounted()
        {
            // Header names match case-insensitively, are keyed in upper case with the colon, and
            // repeats are joined with ", ". WholeLength is the header length plus Content-Length.
            ProxyRequest Request = new ProxyRequest("POST http://example.test/f HTTP/1.1\r\nAccept: a\r\naccept: b\r\nContent-Length: 7\r\n\r\n", Client);
            Assert.Equal("a, b", Request.HeadersFields["ACCEPT:"]);
            Assert.Equal(Request.HeadersLength + 7, Request.WholeLength);
        }
    }

    public class ConfigTests
    {
        [Fact]
        public void MissingFileGetsDefaultsWritten()
        {
            string FileName = Path.GetTempFileName();
            // The file is deleted so Config finds it missing.
            File.Delete(FileName);
            Config TheConfig = new Config(FileName);
            TheConfig.LoadOrSetDefaults();
            Assert.Equal(new object[] { IPAddress.Parse("127.0.0.1"), 8080 }, new object[] { TheConfig.IP, TheConfig.Port });
            Assert.Equal("IP=127.0.0.1\r\nPort=8080\r\n", File.ReadAllText(FileName));
        }

        [Theory]
        [InlineData("IP=10.1.2.3\r\nPort=3128\r\n", "10.1.2.3", 3128, "IP=10.1.2.3\r\nPort=3128\r\n")]
        [InlineData("IP=10.1.2.3\r\nPort=none\r\n", "10.1.2.3", 8080, "IP=10.1.2.3\r\nPort=8080\r\n")]
        public void WrittenValuesReadBack(string Written, string IP, int Port, string After)
        {
            string FileName = Path.GetTempFileName();
            File.WriteAllText(FileName, Written);
            Config TheConfig = new Config(FileName);
            TheConfig.LoadOrSetDefaults();
            Assert.Equal(new object[] { IPAddress.Parse(IP), Port }, new object[] { TheConfig.IP, TheConfig.Port });
            Assert.Equal(After, File.ReadAllText(FileName));
        }
    }
}
