/*
 * Wraps a Crestron SecureTCPClient as a TLS client socket that can reconnect. Initialise stores
 * the target. Connect or ConnectTo creates the client on first use and starts an asynchronous
 * connect. The client's status callback maps Crestron socket states onto J_SocketStatus. A
 * CONNECTED status arms an asynchronous receive that re-arms itself after each non-empty read and
 * passes each chunk to Raise_RX and onReceivedFromNetwork. Any status other than connected or
 * waiting disposes and drops the client, so the next Connect builds a fresh one.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;

namespace Janus.Comms
{
	internal class SSLSocketClient : Socket,
	CommsInterface, SocketClient
	{
		#region Events

		// Delegate for status changed callbacks
		//	Includes current true/false state on connections
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		
		// Delegate for receive buffer callback
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		#endregion
		
		#region Private Members

		private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Janus.Comms.SSLSocketClient).FullName);
		private SecureTCPClient _client;
		//private Self healing connection members
		private string _host;
		private int _port;
		private int _bufferSize;

		/// <summary>
		/// Empty connect callback: the connection outcome is observed through the
		/// SocketStatusChange handler attached in ConnectTo, not through this callback.
		/// </summary>
		private static SecureTCPClientConnectCallback noop = (SecureTCPClient t) => {
		};

		#endregion
		

		
#region Constructors

		public SSLSocketClient()
		{
		}
		
		/// <summary>
		/// Only stores the target; nothing connects until Connect is called, which reads these
		/// three fields.
		/// </summary>
		public void Initialise(string host, int port, int bufferSize)
		{
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
		}
#endregion

#region Properties
		public bool IsConnected
		{
			get
			{
				return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
			}
		}
		
		public int Port
		{
			get
			{
				if (_client != null)
					return _client.PortNumber;
				else
					return 0;
			}
		}
		
		public string RemoteAddress
		{
			get
			{
				if (_client != null)
					return _client.AddressClientConnectedTo;
				else
					return "0.0.0.0";
			}
		}
		
		public string LocalAddress
		{
			get
			{
				return "1.2.3.4";
			}
		}
#endregion

#region Public Methods

		public void Connect()
		{
			if (_client == null) {
				// No client yet (first call, or the previous one was disposed after a drop), so
				// build one from the Initialise values.
				ConnectTo(_host, _port, _bufferSize);
			} else {
				// Reuses the existing client and its registered status handler, reconnecting to
				// the address it was built with.
				_client.ConnectToServerAsync(noop);
			}
		}

		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			// When a client already exists, the host, port and bufferSize arguments are ignored
			// and the existing client reconnects.
			if (_client == null) {
				_client = new SecureTCPClient(host, port, bufferSize);
				// The handler is attached only when the client is created, so it is registered
				// once per client instance.
				_client.SocketStatusChange += new SecureTCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);
				_client.ConnectToServerAsync(noop);
			} else {
				_client.ConnectToServerAsync(noop);
			}
		}

		public override void ConnectTo(string host, int port)
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		
		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
			if (_client != null) {
				_client.DisconnectFromServer();
			}
			// The DISCONNECTED status and the false callback are raised even when no client
			// exists.
			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged(false);
			}
		}
		
		public override void SendData(byte[] theData)
		{
			int bytesSent = 0;
			DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
			SocketErrorCodes ret = _client.SendData(theData, theData.Length);
			if (ret == SocketErrorCodes.SOCKET_OK) {
				bytesSent = theData.Length;
			} else {
				DBG.w(string.Format("Synchronous send error {0}", ret));
			}
			DBG.d("Synchronous sent " + bytesSent + " bytes");
			// Subscribers receive 0 when the send was rejected, otherwise the full length; e.g. a
			// 12-byte send returning SOCKET_OK reports 12.
			Raise_TX(this, bytesSent);
		}
		
		public override void SendDataASync(byte[] theData)
		{
			bool success = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			SocketErrorCodes ret = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			if (ret != SocketErrorCodes.SOCKET_OK ) {
				success = false;
			}
			if (!success) {
				DBG.d("Asynchronous send failed");
				// An accepted async send reports its count later from _onCrestronSocketSend; only
				// a rejected one reports 0 here.
				Raise_TX(this, 0);
			}
		}
		
		/// <summary>
		/// check socket status changes -> CONNECT / DISCONNECT
		/// start recieve async
		/// </summary>
		private void _onCrestronSocketChange(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus)
		{
			bool connected = false;
			DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);
			Socket.J_SocketStatus s;
			switch (clientSocketStatus)
			{
				case SocketStatus.SOCKET_STATUS_CONNECTED:
					s = Socket.J_SocketStatus.CONNECTED;
					connected = true;
					break;
				case SocketStatus.SOCKET_STATUS_WAITING:
					s = Socket.J_SocketStatus.CONNECTING;
					break;
				default:
					s = Socket.J_SocketStatus.DISCONNECTED;
					// Any other state (e.g. broken or closed by the remote end) disposes and drops
					// the client, so the next Connect creates a new one.
					_client.Dispose();
					_client = null;
					break;
			}
			//Raise our Event
			Raise_SocketStatusChange(this, s);
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged(connected);
			}
			// Receiving is armed only on CONNECTED, where _client is still set; the default branch
			// nulled it but cannot reach this call.
			if (Socket.J_SocketStatus.CONNECTED == s) {
				_client.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}
		
		/// <summary>
		/// Prints out the data packages received in the buffer
		/// check for disconnect (0 = disc.)
		/// </summary>
		private void _onCrestronSocketReceive(SecureTCPClient myTCPClient, int numberOfBytesReceived)
		{
			// A zero-byte read arms no further receive, which ends the receive loop for this
			// connection.
			if (numberOfBytesReceived > 0){
				DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);
				// Copies the first numberOfBytesReceived bytes out of the client's incoming
				// buffer, so subscribers get a separate array of exactly this read's length.
				byte[] bytes = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				try {
					// Raise our Event
					Raise_RX(this, bytes);
					if (onReceivedFromNetwork != null) {
						onReceivedFromNetwork(bytes);
					}
				} catch (Exception e) {
					// Subscriber exceptions are logged and swallowed, so the receive below is
					// still re-armed.
					DBG.e("Raise ex: " + e.ToString());
				}
				//call next recieve
				myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}
		
		/// <summary>
		/// notify when data was sent (just a debug message)
		/// </summary>
		private void _onCrestronSocketSend(SecureTCPClient myTCPClient, int numberOfBytesSent)
		{
			// Count comes from the completed asynchronous send started in SendDataASync.
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			// Raise our Event
			Raise_TX(this, numberOfBytesSent);
		}
		
		public override string ToString()
		{
			if (IsConnected)
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
			else
				return "Not Connected";
		}
#endregion
	}
}
