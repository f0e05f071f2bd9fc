using System.Linq;
using Janus.Comms;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
	/// A client class of a UDP Communications Socket
	internal sealed class UDP : Socket
	{
		#region Private Members
		private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Janus.Comms.UDP).FullName);
		
		/// <summary>
		/// A UDPServer serves as the client. It is replaced on every ConnectTo.
		/// </summary>
		private UDPServer _client;
		#endregion
		
		#region Constructors

		public UDP()
		{
		}
		
		/// <summary>
		/// Disconnect runs first, so DISCONNECTED is raised before the server is disposed.
		/// </summary>
		public void Dispose()
		{
			Disconnect();
			if (_client != null) {
				_client.Dispose();
			}
		}
		
		#endregion
		
		#region Crestron Events
		#endregion
		
		#region Properties
		/// A Convenience function to check to see if we are connected
		public bool IsConnected
		{
			get
			{
				return _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
			}
		}
		
		/// The port we are connected to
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
		
		/// The endpoint we are connected to
		public string RemoteAddress
		{
			get
			{
				if (_client != null)
					return _client.AddressToAcceptConnectionFrom;
				else
					return "0.0.0.0";
			}
		}
		
		/// The address the last message was received from
		public string LocalAddress
		{
			get
			{
				if (_client != null)
					return _client.IPAddressLastMessageReceivedFrom;
				else
					return "0.0.0.0";
			}
		}
		#endregion
		
		#region Private Methods
		private void SetLocalEndPoint()
		{
		}
		#endregion

		/// Connect to a server with a given buffer size
		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			// The previous server is disposed before a new one is created, possibly on the same
			// port.
			if (_client != null) {
				_client.Dispose();
			}
			_client = new UDPServer(host, port, bufferSize);
			SocketErrorCodes ret = _client.EnableUDPServer();
			// If enabling fails, the new server stays assigned but no receive is queued, and only
			// DISCONNECTED is raised.
			if (ret != SocketErrorCodes.SOCKET_OK) {
				DBG.e("UDP Error: " + ret.ToString());
				Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
				return;
			}
			// The receive is queued before CONNECTED is raised, so listeners reacting to CONNECTED
			// are already set up to receive.
			_client.ReceiveDataAsync(_onCrestronSocketReceive);
			Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
		}

		/// Connect to a server with the default buffer size
		public override void ConnectTo(string host, int port)
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		
		/// Disconnect from the server
		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
			if (_client != null) {
				// The server is only disabled, not disposed. The next ConnectTo disposes it.
				_client.DisableUDPServer();
			}
			Raise_SocketStatusChange(this, Socket.J_SocketStatus.DISCONNECTED);
		}
		
		/// Send the given bytes to the server synchronously
		public override void SendData(byte[] theData)
		{
			int bytesSent = 0;
			
			// Requires a prior ConnectTo; otherwise _client is null.
			SocketErrorCodes ret = _client.SendData(theData, theData.Length);
			if (ret == SocketErrorCodes.SOCKET_OK) {
				bytesSent = theData.Length;
			} else {
				DBG.e("UDP Error: " + ret.ToString());
			}
			DBG.d("Synchronous sent " + bytesSent + " bytes");
			// Raise our Event
			Raise_TX(this, bytesSent);
		}
		
		/// Send the given bytes to the server asynchronously
		public override void SendDataASync(byte[] theData)
		{
			bool success = true;		// assume this works unless a bad error code is returned

			// send the data asynchronously and clean up if it didn't work
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			SocketErrorCodes ret = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			// SOCKET_NOT_CONNECTED is not counted as a failure, so it raises no TX event.
			if (ret != SocketErrorCodes.SOCKET_OK && SocketErrorCodes.SOCKET_NOT_CONNECTED != ret) {
				success = false;
				DBG.w("Asynchronous send failed " + ret);
			}
			if(!success) {
				DBG.w("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}
		
		/// <summary>
		/// Prints out the data packages received in the buffer
		/// check for disconnect (0 = disc.)
		/// </summary>
		private void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived)
		{
			// A zero-length receive queues no further receive, and nothing restarts it until the
			// next ConnectTo.
			if (numberOfBytesReceived > 0) {
				byte[] bytes = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				// Raise our Event
				Raise_RX(this, bytes);
				//call next recieve
				myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}
		
		/// <summary>
		/// notify when data was sent (just a debug message)
		/// </summary>
		private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
		{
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
	}
}
