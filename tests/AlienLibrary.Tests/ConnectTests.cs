using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ReaderStandIn;
using Xunit;

// The tests share ports, COM1 and the config file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlienLibrary.Tests
{
    /// <summary>
    /// Each of AlienInterface's ways to connect, against the stand-in reader.
    /// </summary>
    public class ConnectTests : IDisposable
    {
        private AlienInterface mAlien = new AlienInterface();
        private StandInReader mStandIn;
        private int _connected = 0;
        private int _failed = 0;

        public ConnectTests()
        {
            mAlien.onClientConnectSuccess += () => _connected++;
            mAlien.onClientConnectFailed += () => _failed++;
        }

        public void Dispose()
        {
            mAlien.Dispose();
            if (mStandIn != null)
            {
                mStandIn.Stop();
            }
        }

        /// <summary>
        /// A port on this machine where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read back and released for the
            // test to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private int StartStandIn(int port)
        {
            // One tag on antenna 0 is enough, since only the connection is checked.
            mStandIn = new StandInReader(port, new[] { "1234@0" });
            mStandIn.Start();
            return port;
        }

        [Fact]
        public void ConnectsByAddressAndPortAndFailsWhereNothingListens()
        {
            // Nothing listens on a fresh free port, so the connect is refused, returns false and
            // raises one failure event.
            Assert.False(mAlien.Alien_connection("127.0.0.1", FreePort().ToString()));
            Assert.Equal(1, _failed);
            Assert.True(mAlien.Alien_connection("127.0.0.1", StartStandIn(FreePort()).ToString()));
            Assert.Equal(1, _connected);
        }

        [Fact]
        public void ConnectsToTheReaderOfAppConfig()
        {
            StartStandIn(int.Parse(ConfigurationManager.AppSettings["readerPoint"]));
            Assert.True(mAlien.Alien_connection());
            Assert.Equal(1, _connected);
        }

        [Fact]
        public void ConnectsOverSerialThroughCom1()
        {
            // socat bridges a pseudo-terminal, linked as COM1 in the working directory, to the stand-in.
            int port = StartStandIn(FreePort());
            File.Delete("COM1");
            // raw and echo=0 keep the pseudo-terminal from echoing or translating the "\r\n" and
            // "\0" of the text protocol.
            Process socat = Process.Start("socat", "pty,link=COM1,raw,echo=0 tcp:127.0.0.1:" + port);
            try
            {
                // This waits for socat to create the link, at most 100 times 50 ms, which is 5 s.
                for (int i = 0; i < 100 && !File.Exists("COM1"); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.True(mAlien.Alien_connectionCom());
                Assert.Equal(1, _connected);
            }
            finally
            {
                socat.Kill();
                File.Delete("COM1");
            }
        }

        [Fact]
        public void SetTimeoutBoundsTheConnectToASilentReader()
        {
            // The listener is started but nothing accepts or answers on it, so a connection can
            // open while no reply ever comes.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                Assert.True(mAlien.setTimeout(500));
                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(mAlien.Alien_connection("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port.ToString()));
                // The range shows that the 500 ms given to setTimeout ends the wait, well under
                // the stub reader's 10000 ms default.
                Assert.InRange(watch.ElapsedMilliseconds, 400, 3000);
                Assert.Equal(1, _failed);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
