using Janus.Comms;
using Janus.MessageHandler;
using Janus.Timer;

using System;
using System.Collections.Generic;
using System.Text;

namespace Janus.Crestron.AudioControl.DirectorSeries
{
  /// <summary>
  /// Queues the commands and polls of an AVSwitcher and sends them to the amplifier one at a time; cuts what
  /// comes back into lines and hands each answer to the AVSwitcher, with the tag of the message it answers.
  /// Once opened, a connection that fails or drops is tried again every RECONNECT_TIME ms until it is up.
  /// </summary>
  internal class CrestronSharpMsgHandler : IDisposable
  {
    protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(CrestronSharpMsgHandler).FullName);

    /// <summary>
    /// The value is compared with _state and passed to onConnectStateChanged as the new or old
    /// state. DISCONNECTED is 0.
    /// </summary>
    internal const int CONNECTED = 0x7fff;
    const int DISCONNECTED = 0;
    const int RECONNECT_TIME = 5000;

    public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
    public event ConnectStateChangedEventHandler onConnectStateChanged;

    internal AsyncTimer _pollTimer;
    AsyncTimer _timeoutTimer;

    AVSwitcher _owner;
    TCPSocketClient _client;
    int _state = DISCONNECTED;
    int _pollTime;
    bool _open;

    readonly object _lock = new object();
    Queue<MessageItem> _queue = new Queue<MessageItem>();
    MessageItem _outstanding;
    bool _echoDropped;

    string _partLine = "";
    BlockTagsType _block = BlockTagsType.NONE;
    List<string> _blockLines = new List<string>();

    public CrestronSharpMsgHandler(AVSwitcher owner)
    {
      _owner = owner;
      _pollTimer = new AsyncTimer("pollTimer");
      _pollTimer.Callback = _onPollTimer;
      _timeoutTimer = new AsyncTimer("messageTimeoutTimer");
      _timeoutTimer.Callback = _onTimeoutTimer;
    }

    /// <summary>ms between heartbeats while the connection is up</summary>
    public int PollTime
    {
      get { return _pollTime; }
      set
      {
        _pollTime = value;
        _startPolling();
      }
    }

    public void Initialize(TCPSocketClient client)
    {
      _client = client;
      _client.onConnectionStatusChanged += _onConnectionStatusChanged;
      _client.onReceivedFromNetwork += _onReceivedFromNetwork;
    }

    public void OpenComms()
    {
      _open = true;
      _client.Connect();
    }

    public void CloseComms()
    {
      _open = false;
      _pollTimer.Stop();
      _timeoutTimer.Stop();
      if (_client != null)
      {
        _client.Disconnect();
      }
    }

    public void Dispose()
    {
      _pollTimer.Dispose();
      _timeoutTimer.Dispose();
    }

    /// <summary>
    /// A message queued while the connection is down waits in the queue. It goes out once the
    /// connection comes up.
    /// </summary>
    public void AddMessage(MessageItem item)
    {
      lock (_lock)
      {
        _queue.Enqueue(item);
      }
      _sendNext();
    }

    /// <summary>
    /// Only one message is ever outstanding. The next one leaves only after an answer or a final
    /// timeout clears _outstanding. Dequeuing inside the lock keeps two callers from taking the
    /// same item.
    /// </summary>
    void _sendNext()
    {
      MessageItem item;
      lock (_lock)
      {
        if (_outstanding != null || _state != CONNECTED || _queue.Count == 0)
        {
          return;
        }
        item = _outstanding = _queue.Dequeue();
      }
      _send(item);
    }

    void _send(MessageItem item)
    {
      DBG.d("Sending " + item.Data + " [" + item.Tag + "]");
      // The flag is reset on every send, resends included, so the first line that equals the
      // command is taken as its echo once per send.
      _echoDropped = false;
      _timeoutTimer.Start(item.Timeout);
      _client.SendData(Encoding.ASCII.GetBytes(item.Data));
    }

    void _complete(MessageItem item)
    {
      lock (_lock)
      {
        if (item == null || _outstanding != item)
        {
          return;
        }
        _timeoutTimer.Stop();
        _outstanding = null;
        _block = BlockTagsType.NONE;
      }
      _sendNext();
    }

    void _onTimeoutTimer(AsyncTimer firedBy)
    {
      MessageItem item;
      bool resend;
      lock (_lock)
      {
        item = _outstanding;
        if (item == null)
        {
          return;
        }
        _block = BlockTagsType.NONE;
        // The post-decrement means Retries 2 sends the message at most 3 times in all. At 0 or
        // below, the first timeout gives up.
        resend = item.Retries-- > 0;
        if (!resend)
        {
          DBG.w("No answer to " + item.Data + ", given up");
          _outstanding = null;
        }
      }
      if (resend)
      {
        _send(item);
      }
      else
      {
        _sendNext();
      }
    }

    /// <summary>
    /// While the connection is down, this timer is the reconnect timer. While it is up, it is the
    /// heartbeat timer.
    /// </summary>
    void _onPollTimer(AsyncTimer firedBy)
    {
      if (_state != CONNECTED)
      {
        // CloseComms clears _open, but its Disconnect still arms the reconnect timer. This check
        // stops that one firing from reconnecting.
        if (_open)
        {
          _client.Connect(); // the connection failed or dropped: the next try
        }
        return;
      }
      _owner.MessageSendHeartbeat();
      _startPolling();
    }

    /// <summary>the next heartbeat, while the connection is up and a poll time is set</summary>
    void _startPolling()
    {
      // A poll time of 0 or less means no heartbeat.
      if (_state == CONNECTED && _pollTime > 0)
      {
        _pollTimer.Start(_pollTime);
      }
    }

    void _onConnectionStatusChanged(bool isConnected)
    {
      int oldState = _state;
      // _state is set before the handlers and _sendNext run, so both see the new state.
      _state = isConnected ? CONNECTED : DISCONNECTED;
      if (onConnectStateChanged != null)
      {
        onConnectStateChanged(_state, oldState);
      }

      if (isConnected)
      {
        _startPolling();
        _sendNext();
        return;
      }
      // A failed try reports false again and rearms this timer. Tries repeat every RECONNECT_TIME
      // ms.
      _pollTimer.Start(RECONNECT_TIME);
      _timeoutTimer.Stop();
      lock (_lock)
      {
        // the queue waits for the next connection
        _outstanding = null;
        _block = BlockTagsType.NONE;
        _partLine = "";
      }
    }

    void _onReceivedFromNetwork(byte[] data)
    {
      // With "\r\n", splitting on both characters leaves an empty part, which the loop skips.
      // Example: _partLine "Z1" plus "on\r\nZ2" gives "Z1on", "" and "Z2". "Z1on" is handled and
      // "Z2" is kept.
      string[] lines = (_partLine + Encoding.ASCII.GetString(data, 0, data.Length)).Split('\r', '\n');
      // the last part has no line end yet: it waits for its rest
      _partLine = lines[lines.Length - 1];
      for (int i = 0; i < lines.Length - 1; i++)
      {
        if (lines[i].Length > 0)
        {
          _onLine(lines[i]);
        }
      }
    }

    void _onLine(string line)
    {
      // A line arriving with nothing outstanding goes to the owner with tag "". _complete(null)
      // then does nothing.
      MessageItem item = _outstanding;
      string tag = item == null ? "" : item.Tag;
      DBG.v("RX line [" + tag + "] :: " + line);
      try
      {
        // Carriage returns are removed because the split has already stripped them from the line.
        if (item != null && !_echoDropped && line == item.Data.Replace("\r", ""))
        {
          _echoDropped = true;
          return; // the amplifier's echo of the command; an answer such as Z1on can repeat it
        }

        if (tag == "POLL_SYSTEM")
        {
          // a header, then the status table: "ZONES, ..." and a row per output
          if (_block == BlockTagsType.NONE)
          {
            if (!line.StartsWith("ZONES"))
            {
              return;
            }
            _block = BlockTagsType.INBLOCK;
            _blockLines.Clear();
          }
          _blockLines.Add(line);
          if (_blockLines.Count <= _owner.maxZones)
          {
            // Returning here skips _complete, so the poll stays outstanding until its table is
            // whole or it times out.
            return;
          }
          _owner.parseSystemStat(string.Join("\r\n", _blockLines));
        }
        else
        {
          _owner.OnCompleteMessageReceived(line, tag);
        }
      }
      catch (Exception e)
      {
        DBG.e("Error handling [" + line + "] :: " + e.Message);
      }
      // The message completes even when handling threw. An item that a timeout already gave up on
      // is ignored by _complete.
      _complete(item);
    }
  }
}
