// Stand-in for the RFID reader maker's SDK, which can't be had here: only the members that
// AlienLibrary calls, written from those callers. It talks to a reader (or stubs/ReaderStandIn)
// one text command and one reply at a time; a command ends with "\r\n", a reply with "\0".
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace nsAlienRFID2
{
    /// <summary>
    /// Constructed by AlienInterface and not used further.
    /// </summary>
    public class ReaderInfo
    {
    }

    public class clsReader : IDisposable
    {
        private const String TimeoutMessage = "Timeout waiting for response from the reader";
        private String _ip;
        private int _port;
        private Boolean _isCom = false;
        private Boolean _disposed = false;
        private TcpClient mClient;
        private Stream mStream;
        private readonly Object _commandLock = new Object();

        /// <summary>
        /// The flag is taken as AlienInterface passes it and not used.
        /// </summary>
        public clsReader(Boolean flag)
        {
        }

        /// <summary>
        /// The connection stays open from Connect to Disconnect whatever this holds.
        /// </summary>
        public Boolean KeepNetworkConnectionAlive { get; set; }

        /// <summary>
        /// Milliseconds to wait for the connection and for each reply.
        /// </summary>
        public int ComTimeOutInterval { get; set; } = 10000;

        /// <summary>
        /// A port name or device path, opened as a file by Connect after InitOnCom.
        /// </summary>
        public String SerialPort { get; set; }

        public Boolean IsConnected
        {
            get { return mStream != null; }
        }

        public void InitOnNetwork(String ip, int port)
        {
            _ip = ip;
            _port = port;
            _isCom = false;
        }

        public void InitOnCom()
        {
            _isCom = true;
        }

        /// <summary>
        /// Opens the connection chosen by the last Init call; throws when the reader can't be reached.
        /// </summary>
        public String Connect()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("clsReader");
            }
            Disconnect();
            if (_isCom)
            {
                mStream = new FileStream(SerialPort, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                return "Connected";
            }
            mClient = new TcpClient();
            try
            {
                if (!mClient.ConnectAsync(_ip, _port).Wait(ComTimeOutInterval))
                {
                    throw new TimeoutException(TimeoutMessage);
                }
            }
            catch (Exception e)
            {
                Disconnect();
                throw e is AggregateException ? e.InnerException : e;
            }
            mStream = mClient.GetStream();
            return "Connected";
        }

        public void Disconnect()
        {
            if (mStream != null)
            {
                mStream.Dispose();
            }
            if (mClient != null)
            {
                mClient.Close();
            }
            mStream = null;
            mClient = null;
        }

        /// <summary>
        /// A disposed reader can't connect again.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            _disposed = true;
        }

        public String Login(String user, String password)
        {
            return Send("login " + user + " " + password);
        }

        public String TagListFormat
        {
            set { Send("set TagListFormat = " + value); }
        }

        public String AntennaSequence
        {
            set { Send("set AntennaSequence = " + value); }
        }

        public String SetAntennaPower(String antenna, int percent)
        {
            return Send("set AntennaPower = " + antenna + " " + percent);
        }

        public String ProgramTag(String id)
        {
            return Send("program tag = " + id);
        }

        public String TagList
        {
            get { return Send("get TagList"); }
        }

        /// <summary>
        /// Sends one command and returns its reply, one caller at a time; a lost or silent
        /// connection is closed and throws, and a reply that starts with "Error" throws with the
        /// reader's message.
        /// </summary>
        private String Send(String command)
        {
            lock (_commandLock)
            {
                Stream stream = mStream;
                if (stream == null)
                {
                    throw new InvalidOperationException("Not connected to the reader");
                }
                StringBuilder reply = new StringBuilder();
                try
                {
                    byte[] data = Encoding.ASCII.GetBytes(command + "\r\n");
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    byte[] buffer = new byte[4096];
                    while (reply.Length == 0 || reply[reply.Length - 1] != '\0')
                    {
                        Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length);
                        if (!read.Wait(ComTimeOutInterval))
                        {
                            throw new TimeoutException(TimeoutMessage);
                        }
                        if (read.Result == 0)
                        {
                            throw new IOException("The reader closed the connection");
                        }
                        reply.Append(Encoding.ASCII.GetString(buffer, 0, read.Result));
                    }
                }
                catch (Exception e)
                {
                    Disconnect();
                    throw e is AggregateException ? e.InnerException : e;
                }
                String result = reply.ToString().TrimEnd('\0');
                if (result.StartsWith("Error"))
                {
                    throw new Exception(result);
                }
                return result;
            }
        }
    }
}
