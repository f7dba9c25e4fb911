/*
 * Wraps an Alien RFID reader (clsReader) so a caller can connect over the network or a serial port
 * and then receive tag lists by event from a background polling thread. Each connect method reads
 * optional settings from the app config, logs in, sets the XML tag list format and the antenna
 * sequence, and starts threadMethod when the reply text is "connected" or "already connected".
 * threadMethod sleeps _timeInterval ms, reads the reader's TagList, rewrites its element names and
 * deserializes it into Alien_RFID_Tag objects. stopTimeListener and startTimeListener suspend and
 * resume that same thread; Alien_disconnect and Dispose abort it. When the reader drops, the
 * thread reconnects from the stored _IP, _Port and _isCom, so a successful connect call has to
 * come first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using nsAlienRFID2;
using System.Configuration;
using System.Xml.Serialization;
using System.Threading;
using System.Xml;
using System.Windows.Forms;

namespace AlienLibrary
{
    /// <summary>
    /// Owns the reader in mReader and the polling thread in th. Results go back both as a Boolean
    /// return and, for most operations, through the matching event.
    /// </summary>
    public class AlienInterface:IDisposable
    {
        /// <summary>
        /// The polling thread. Each successful connect creates a new one, the listener methods
        /// suspend and resume it, and disconnect or Dispose abort it. threadMethod reads this field
        /// to check its own state.
        /// </summary>
        private Thread th;
        public event GetRFIDTagsEventHandler onGetRFIDTags;
        public event GetRFIDTagsFailedEventHandler onGetRFIDTagsFailed;
        public event StartListenerFailedEventHandler onStartListenerFailed;
        public event StartListenerSuccessEventHandler onStartListenerSuccess;
        public event StopListenerFailedEventHandler onStopListenerFailed;
        public event StopListenerSuccessEventHandler onStopListenerSuccess;
        public event ClientConnectFailedEventHandler onClientConnectFailed;
        public event ClientConnectSuccessEventHandler onClientConnectSuccess;
        public event ClientDisconnectFailedEventHandler onClientDisconnectFailed;
        public event ClientDisconnectSuccessEventHandler onClientDisconnectSuccess;
        public event WriteRFIDTagFailedEventHandler onWriteRFIDTagFailed;
        
        /// <summary>
        /// Alien_disconnect replaces this instance with a new one, so members read the field each
        /// time and keep no copy of it.
        /// </summary>
        private clsReader mReader;
        /// <summary>
        /// Created in the constructor and cleared in Dispose; no member here reads it.
        /// </summary>
        private ReaderInfo mReaderInfo;
        /// <summary>
        /// _IP and _Port are kept after connect so the polling thread can reconnect over the
        /// network; _Port is parsed with int.Parse each time it is used.
        /// </summary>
        private String _IP=string.Empty;
        private String _Port=string.Empty;
        /// <summary>
        /// Poll delay in ms, default 1000. The timeInterval app setting on connect,
        /// setTimerInterval and startTimeListener overwrite it. It is read on every loop pass, so a
        /// change applies from the next sleep.
        /// </summary>
        private int _timeInterval=1000;
        /// <summary>
        /// Reader communication timeout in ms, default 10000. It is applied on every connect and
        /// reconnect, and at once by setTimeout.
        /// </summary>
        private int _timeoutInterval=10000;
        /// <summary>
        /// Comma-separated antennas given to the reader; default "0,1", replaced by the
        /// antennaSequence app setting when that key exists.
        /// </summary>
        private String _antennaSequence="0,1";
        /// <summary>
        /// Only a successful serial connect sets this to true. After that, the polling thread
        /// reconnects on COM1 instead of the network; nothing here resets it.
        /// </summary>
        private Boolean _isCom=false;
    
        //constructor method
        public AlienInterface()
        {
            mReader = new clsReader(true);
            mReaderInfo = new ReaderInfo();
            mReader.KeepNetworkConnectionAlive = true;// 保存网络连接 
        }

        //Dispose method, control the process destroyed
        public void Dispose()
        {
            // The reader is closed before the thread is aborted, so the thread does not find it
            // connected again in the meantime.
            if (mReader != null)
            {
                mReader.Disconnect();
                mReader.Dispose();
            }
            if (mReaderInfo != null)
            {
                mReaderInfo = null;
            }
            if (th != null)
            {
                // Thread.Abort throws ThreadStateException on a suspended thread, so the thread is
                // resumed first.
                if (th.ThreadState == ThreadState.Suspended)
                {
                    th.Resume();
                    th.Abort();
                }
                else
                {
                    th.Abort();
                }
            }

        }
        /// <summary>
        /// connect to RFID reader,using socket
        /// </summary>
        /// <returns>true: success; false: failed</returns>
        public Boolean Alien_connection()
        {
            // When already connected, this returns true without rereading settings or starting
            // another thread.
            if (!mReader.IsConnected)
            {
                try
                {
                    //get readerIP and readerPoint from configure file
                    _IP = ConfigurationManager.AppSettings["readerIP"].ToString();
                    // A missing readerIP or readerPoint key gives null, so ToString throws; the
                    // outer catch turns that into onClientConnectFailed and false.
                    _Port = ConfigurationManager.AppSettings["readerPoint"].ToString();
                    try
                    {
                        // timeInterval is optional. A missing or non-numeric value is ignored and
                        // the previous interval stays.
                        _timeInterval = Convert.ToInt32(ConfigurationManager.AppSettings["timeInterval"].ToString());
                    }
                    catch {
                    }
                    mReader.ComTimeOutInterval = _timeoutInterval;
                    // A non-numeric port throws FormatException here and ends in the failure path.
                    mReader.InitOnNetwork(_IP, int.Parse(_Port));
                    // The reply text decides success below, but login, format and antenna settings
                    // are sent before it is checked.
                    String okResult = mReader.Connect();
                    mReader.Login("alien", "password");
                    mReader.TagListFormat = "XML";
                    try
                    {
                        _antennaSequence = ConfigurationManager.AppSettings["antennaSequence"].ToString();
                    }
                    catch {
                    }
                    mReader.AntennaSequence = _antennaSequence;
                    // The reply is trimmed and compared in lower case, so " Connected\r\n" matches
                    // "connected".
                    if (okResult.Trim().ToLower() == "connected" || okResult.Trim().ToLower() == "already connected")
                    {
                        // A new thread is started on each successful connect. threadMethod keeps
                        // looping only while this thread's state is Running.
                        th = new Thread(new ThreadStart(threadMethod));
                        th.Start();
                        if (null != onClientConnectSuccess)
                        {
                            onClientConnectSuccess();
                        }
                        return true;
                    }
                    else
                    {
                        if (onClientConnectFailed != null)
                        {
                            onClientConnectFailed();
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (onClientConnectFailed != null)
                    {
                        onClientConnectFailed();
                    }
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Runs the same steps as the parameterless overload, with address and port from the caller
        /// instead of the config.
        /// </summary>
        public Boolean Alien_connection(String _ip,String _point)
        {
            if (!mReader.IsConnected)
            {
                try
                {

                    _IP = _ip;
                    _Port =_point;
                    try
                    {
                        // Here the setting goes through Convert.ToInt16, so a value above 32767,
                        // e.g. "40000", throws OverflowException and the previous interval stays.
                        _timeInterval = Convert.ToInt16(ConfigurationManager.AppSettings["timeInterval"].ToString());
                    }
                    catch {
                    }
                    mReader.ComTimeOutInterval = _timeoutInterval;
                    mReader.InitOnNetwork(_IP, int.Parse(_Port));
                    String okResult = mReader.Connect();
                    mReader.Login("alien", "password");
                    mReader.TagListFormat = "XML";
                    try
                    {
                        _antennaSequence = ConfigurationManager.AppSettings["antennaSequence"].ToString();
                    }
                    catch {
                    }
                    mReader.AntennaSequence = _antennaSequence;
                    if (okResult.Trim().ToLower() == "connected" || okResult.Trim().ToLower() == "already connected")
                    {
                        th = new Thread(new ThreadStart(threadMethod));
                        th.Start();
                        if (null != onClientConnectSuccess)
                        {
                            onClientConnectSuccess();
                        }
                        return true;
                    }
                    else
                    {
                        if (onClientConnectFailed != null)
                        {
                            onClientConnectFailed ();
                        }
                        return false ;
                    }
                }
                catch
                {
                    if (onClientConnectFailed != null)
                    {
                        onClientConnectFailed();
                    }
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// connect to RFID reader,using serial port
        /// </summary>
        /// <returns>true: success; false: failed</returns>
        public Boolean Alien_connectionCom()
        {
            // Always opens COM1 and takes no address or timeInterval setting. Only this path sets
            // _isCom, so later reconnects stay on the serial port.
            if (!mReader.IsConnected)
            {
                try
                {
                    mReader.ComTimeOutInterval = _timeoutInterval;
                    mReader.SerialPort = "COM1";
                    mReader.InitOnCom();
                    String okResult = mReader.Connect();
                    mReader.Login("alien", "password");
                    mReader.TagListFormat = "XML";
                    try
                    {
                        _antennaSequence = ConfigurationManager.AppSettings["antennaSequence"].ToString();
                    }
                    catch {
                    }
                    mReader.AntennaSequence = _antennaSequence;
                    if (okResult.Trim().ToLower() == "connected" || okResult.Trim().ToLower() == "already connected")
                    {
                        // Set only after the reply check, so a failed serial connect leaves
                        // reconnects on the network path.
                        _isCom = true;
                        th = new Thread(new ThreadStart(threadMethod));
                        th.Start();
                        if (null != onClientConnectSuccess)
                        {
                            onClientConnectSuccess();
                        }
                        return true;
                    }
                    else
                    {
                        if (onClientConnectFailed != null)
                        {
                            onClientConnectFailed();
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (onClientConnectFailed != null)
                    {
                        onClientConnectFailed();
                    }
                    return false;
                }
            }
            else
                return true;       
        }
        /// <summary>
        /// disconnect from RFID reader
        /// </summary>
        /// <returns>true: success; false: failed</returns>
        public Boolean Alien_disconnect()
        {
            // A polling thread still running while the reader is down is ended as well, so it
            // can't reconnect afterwards.
            if (mReader.IsConnected || (th != null && th.IsAlive))
            {
                try
                {
                    // Disconnect and Dispose run before the thread is aborted. If either throws,
                    // the thread keeps running and onClientDisconnectFailed receives the
                    // exception.
                    mReader.Disconnect();
                    mReader.Dispose();
                    if (th.IsAlive)
                    {
                        // Resumed before Abort for the same ThreadStateException reason as in
                        // Dispose.
                        if (th.ThreadState == ThreadState.Suspended)
                        {
                            th.Resume();
                            th.Abort();
                        }
                        else
                        {
                            th.Abort();
                        }
                    }
                    // The disposed reader can't connect again; a new one takes its place for the
                    // next connect.
                    mReader = new clsReader(true);
                    // The replacement reader gets the same keep-alive setting as the one made in
                    // the constructor.
                    mReader.KeepNetworkConnectionAlive = true;
                    if (null != onClientDisconnectSuccess)
                    {
                        onClientDisconnectSuccess();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    if (null != onClientDisconnectFailed)
                    {
                        onClientDisconnectFailed(e);
                    }
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// set get rfid intival,unit is ms.
        /// </summary>
        /// <param name="timeInterval">the new intival time setting</param>
        /// <returns>true: success; false: failed</returns>
        public Boolean setTimerInterval(int timeInterval)
        {
            // The interval is stored only while connected and returns false otherwise. The polling
            // thread picks it up at its next sleep.
            try
            {
                if (mReader.IsConnected)
                {
                    _timeInterval = timeInterval;
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Restarts polling paused by stopTimeListener, with a new interval in ms.
        /// </summary>
        public Boolean startTimeListener(int timeInterval)
        {
            try
            {
                if (mReader.IsConnected)
                {
                    // Resume works only if the thread was suspended by stopTimeListener, or is still
                    // to be suspended at the end of its Sleep; in any other state the listener
                    // reports failure and the interval stays the same.
                    if ((th.ThreadState & (ThreadState.Suspended | ThreadState.SuspendRequested)) != 0)
                    {
                        // The interval is set before Resume, so the resumed thread already uses it
                        // for its next sleep.
                        _timeInterval = timeInterval;
                        th.Resume();
                        if (onStartListenerSuccess != null)
                        {
                            onStartListenerSuccess();
                        }
                        return true;
                    }
                    else
                    {
                        if (onStartListenerFailed != null)
                        {
                            onStartListenerFailed();
                        }
                    }
                }
                else
                {
                    if (onStartListenerFailed != null)
                    {
                        onStartListenerFailed();
                    }
                }
            }
            catch (Exception ex)
            {
                if (onStartListenerFailed != null)
                {
                    onStartListenerFailed();
                }
            }
            return false;
        }
        /// <summary>
        /// Each pass sleeps, then either reads tags while the reader is connected or tries one
        /// reconnect while it is not. No failure inside the pass ends the loop.
        /// </summary>
        private void threadMethod()
        {
            while(th.ThreadState==ThreadState.Running)
            {
                // _timeInterval is read on each pass, so setTimerInterval needs no restart.
                Thread.Sleep(_timeInterval);

                // A handler that is a method of a Control is used to send tags to the UI thread; a
                // handler on any other object has no Control target and is called directly.
                Control control = onGetRFIDTags != null ? onGetRFIDTags.Target as Control : null;
                if (mReader.IsConnected)
                {
                    List<Alien_RFID_Tag> tagsList = null;
                    try
                    {
                        // Asks the reader for its current tags in the XML format set at connect.
                        String tagListString = mReader.TagList;
                        XmlDocument xmldoc = new XmlDocument();
                        // The resolver is cleared so the parse fetches no external resources.
                        // LoadXml only checks that the reply is well-formed XML, and throws into
                        // the catch if it is not.
                        xmldoc.XmlResolver = null;
                        xmldoc.LoadXml(tagListString);
                        // Renames elements to what XmlSerializer expects for List<Alien_RFID_Tag>:
                        // root ArrayOfAlien_RFID_Tag, items Alien_RFID_Tag. It also strips line
                        // breaks and two-space gaps between elements. The list name is replaced
                        // first, because replacing "Alien-RFID-Tag" first would turn
                        // "Alien-RFID-Tag-List" into "Alien_RFID_Tag-List".
                        tagsList = this.DeSerialize(tagListString.Replace("Alien-RFID-Tag-List", "ArrayOfAlien_RFID_Tag").Replace("Alien-RFID-Tag", "Alien_RFID_Tag").Replace("\r", "").Replace("\n", "").Replace(">  <", "><"), typeof(List<Alien_RFID_Tag>)) as List<Alien_RFID_Tag>;

                        // An empty list means no tags were seen, and no event is raised for it.
                        if (tagsList.Count > 0 && onGetRFIDTags != null)
                        {
                            // A handler on any other object than a Control is called on this
                            // thread; when the Control needs no Invoke, it has no window, and the
                            // thread aborts itself instead of calling the handler.
                            if (control != null && control.InvokeRequired)
                            {
                                // Invoke blocks this thread until the UI thread has run the
                                // handler, so the next sleep starts only after the handler
                                // returns.
                                control.Invoke(onGetRFIDTags, tagsList);
                            }
                            else if (control == null)
                            {
                                onGetRFIDTags(tagsList);
                            }
                            else
                            {
                                if (th.IsAlive)
                                {
                                    if (th.ThreadState == ThreadState.Suspended)
                                    {
                                        th.Resume();
                                        th.Abort();
                                    }
                                    else
                                    {
                                        th.Abort();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Every failed poll is reported; only a timeout from the reader forces a
                        // disconnect, so the next loop goes to the reconnect branch, and the loop
                        // continues.
                        if (onGetRFIDTagsFailed != null)
                        {
                            onGetRFIDTagsFailed(e);
                        }
                        // The timeout is recognised by the exception's message text.
                        if (e.Message.Contains("Timeout waiting for response from the reader"))
                        {
                            mReader.Disconnect();
                        }
                    }
                }
                else
                {
                    // Repeats the connect steps with the stored settings but raises no connect
                    // events and starts no thread. A failure is dropped and retried after the next
                    // sleep.
                    try
                    {
                        mReader.ComTimeOutInterval = _timeoutInterval;
                        if (_isCom)
                        {
                            mReader.SerialPort = "COM1";
                            mReader.InitOnCom();
                        }
                        else
                        {
                            mReader.InitOnNetwork(_IP, int.Parse(_Port));
                        }
                        mReader.Connect();
                        mReader.Login("alien", "password");
                        mReader.TagListFormat = "XML";
                        mReader.AntennaSequence = _antennaSequence;
                    }
                    catch (Exception ex)
                    { 
                    }
                }
            }
        }
        /// <summary>
        /// convert xml string to list<>.
        /// </summary>
        /// <param name="xml">xml string</param>
        /// <param name="type">type of list<></param>
        private Object DeSerialize(String xml, Type type)
        {
            // XmlSerializer maps child elements to the public properties of Alien_RFID_Tag, e.g.
            // <TagID> to TagID. The string is read back as UTF-8 bytes through a MemoryStream.
            XmlSerializer xs = new XmlSerializer(type);
            System.IO.MemoryStream stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(xml));
            return xs.Deserialize(stream);
        }

        /// <summary>
        /// Pauses polling with Thread.Suspend without ending the thread, so startTimeListener can
        /// resume it. Allowed only while connected.
        /// </summary>
        public Boolean stopTimeListener()
        {
            try
            {
                if (mReader.IsConnected)
                {
                    th.Suspend();
                    if (null != onStopListenerSuccess)
                    {
                        onStopListenerSuccess();
                    }
                    return true;
                }
                else
                {
                    if (null != onStopListenerFailed)
                    {
                        onStopListenerFailed();
                    }
                }
            }
            catch (Exception ex)
            {
                if (null != onStopListenerFailed)
                {
                    onStopListenerFailed();
                }
            }
            return false;
        }

        /// <summary>
        /// Splits the trimmed text into space-separated pairs before ProgramTag. For example,
        /// "ABCDE" gives groupCount 3 and "AB CD E". Returns false when disconnected, on empty or
        /// all-space input, or when ProgramTag throws.
        /// </summary>
        public Boolean WriteRFIDTag(String RFID_Tag)
        {
            if (mReader.IsConnected)
            {
                if (RFID_Tag.Trim().Length <= 0)
                {
                    return false;
                }
                int groupCount = 0;
                // The group count is the length divided by two, rounded up: length 5 gives 3 and
                // length 4 gives 2.
                if (RFID_Tag.Trim().Length % 2 != 0)
                {
                    groupCount = (RFID_Tag.Trim().Length / 2) + 1;
                }
                else
                {
                    groupCount = (RFID_Tag.Trim().Length / 2);
                }
                String out_strTagID = "";
                for (int i = 0; i < groupCount; i++)
                {
                    // For an odd length, the last pass takes a single character and leaves the
                    // loop.
                    if (i * 2 + 1 == RFID_Tag.Trim().Length)
                    {
                        out_strTagID = out_strTagID + RFID_Tag.Trim().Substring(i * 2, 1) + " ";
                        break;
                    }
                    out_strTagID = out_strTagID + RFID_Tag.Trim().Substring(i * 2, 2) + " ";
                }
                // Drops the trailing space added after the last group.
                out_strTagID = out_strTagID.Substring(0, out_strTagID.Length - 1);
                
                try
                {
                    mReader.ProgramTag(out_strTagID);
                }
                catch (Exception e)
                {
                    if (onWriteRFIDTagFailed != null)
                    {
                        onWriteRFIDTagFailed(e);
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sets the power of antenna "0" to the given percent. Returns false when disconnected or
        /// when the reader call throws.
        /// </summary>
        public Boolean setPower(int percent)
        {
            try
            {
                if (mReader.IsConnected)
                {
                    mReader.SetAntennaPower("0", percent);
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same as setPower, but for antenna "1".
        /// </summary>
        public Boolean setOutPower(int percent)
        {
            try
            {
                if (mReader.IsConnected)
                {
                    mReader.SetAntennaPower("1", percent);
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The timeout is stored as well as applied, so later connects and reconnects keep it. This
        /// works whether or not the reader is connected.
        /// </summary>
        public Boolean setTimeout(int timeout)
        {
            try
            {
                _timeoutInterval = timeout;
                mReader.ComTimeOutInterval = timeout;
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
