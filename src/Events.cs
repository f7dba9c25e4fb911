using System;
using System.Collections.Generic;

namespace AlienLibrary
{
    public delegate void ClientConnectFailedEventHandler();
    public delegate void ClientConnectSuccessEventHandler();
    /// <summary>
    /// Receives the exception thrown while disconnecting or disposing the reader.
    /// </summary>
    public delegate void ClientDisconnectFailedEventHandler(Exception e);
    public delegate void ClientDisconnectSuccessEventHandler();
    /// <summary>
    /// Raised through Control.Invoke on the UI thread when the handler is a Control's method, else
    /// on the polling thread; only with a list that is not empty.
    /// </summary>
    public delegate void GetRFIDTagsEventHandler(List<Alien_RFID_Tag> Tags);
    public delegate void GetRFIDTagsFailedEventHandler(Exception e);
    public delegate void StartListenerFailedEventHandler();
    public delegate void StartListenerSuccessEventHandler();
    public delegate void StopListenerFailedEventHandler();
    public delegate void StopListenerSuccessEventHandler();
    public delegate void WriteRFIDTagFailedEventHandler(Exception e);
}
