/*
 * Defines the common shape of the socket clients: abstract connect, disconnect and send methods,
 * and three events for status changes, received bytes and sent byte counts. Subclasses report
 * through the protected Raise_ methods. Each copies its event's handler into a local before the
 * null check, so a handler removed in between is not called as null.
 */
namespace Janus.Comms
{
	/// The base of the socket clients: their status, receive and send events
	internal abstract class Socket
	{
		#region Events

		public enum J_SocketStatus
		{
			/// <summary>
			/// Set to 0, so an unset status field reads as DISCONNECTED.
			/// </summary>
			DISCONNECTED = 0,
			CONNECTING,
			CONNECTED,
		}

		public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);

		public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);

		public delegate void J_SocketTXEventHandler(Socket j_Socket, int numberOfBytes);

		public event J_SocketStatusChangeEventHandler SocketStatusChange;

		public event J_SocketRXEventHandler DataRX;

		public event J_SocketTXEventHandler DataTX;

		#endregion

		public const int DEFAULT_BUFFERSIZE = 65535;

		public abstract void ConnectTo(string host, int port);

		public abstract void ConnectTo(string host, int port, int bufferSize);

		public abstract void Disconnect();

		public abstract void SendData(byte[] theData);

		public abstract void SendDataASync(byte[] theData);

		protected void Raise_SocketStatusChange(Socket j_Socket, J_SocketStatus status)
		{
			J_SocketStatusChangeEventHandler handler = SocketStatusChange;
			if (handler != null) {
				handler(j_Socket, status);
			}
		}

		protected void Raise_RX(Socket j_Socket, byte[] theData)
		{
			J_SocketRXEventHandler handler = DataRX;
			if (handler != null) {
				handler(j_Socket, theData);
			}
		}

		/// <summary>
		/// Subscribers get only the number of bytes sent, not the bytes themselves.
		/// </summary>
		protected void Raise_TX(Socket j_Socket, int numberOfBytes)
		{
			J_SocketTXEventHandler handler = DataTX;
			if (handler != null) {
				handler(j_Socket, numberOfBytes);
			}
		}
	}
}
