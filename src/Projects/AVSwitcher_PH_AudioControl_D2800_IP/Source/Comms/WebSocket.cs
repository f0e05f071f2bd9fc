/*
 * Implements a WebSocket client on top of a plain or TLS socket chosen by the SSL flag. ConnectTo
 * allocates the receive and fragment buffers, attaches the pre_negotiated handlers and opens the
 * socket. Once it connects, an HTTP upgrade request is sent. A response beginning with 101
 * Switching Protocols swaps those handlers for ConnectionChange, RX and TX, while any other
 * response closes the socket. RX appends raw bytes to RXBuffer, and AddDataToSecondBuffer peels
 * off complete frames, joins fragments, answers pings, raises OnPong and delivers finished
 * messages.
 */
using System;
using System.Collections.Generic;
using Janus.Comms;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
	internal class WebSocket : Socket, CommsInterface
	{
		#region Events
		
		// Delegate for status changed callbacks
		//	Includes current true/false state on connections
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		
		// Delegate for receive buffer callback
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		
		/// Pong From Server handler
		private Janus.Utils.Sync J_WebSocketOnPongEventHandler_Lock = new Janus.Utils.Sync();
		
		private event J_WebSocketOnPongEventHandler _OnPong;
		public delegate void J_WebSocketOnPongEventHandler(Janus.Comms.Socket j_Socket);
		/// <summary>
		/// Add and remove take the same lock that AddDataToSecondBuffer holds while invoking
		/// _OnPong, so subscription changes do not interleave with a pong dispatch.
		/// </summary>
		public event J_WebSocketOnPongEventHandler OnPong
		{
			add
			{
				try
				{
					J_WebSocketOnPongEventHandler_Lock.Lock();
					_OnPong += value;
				}
				finally
				{
					J_WebSocketOnPongEventHandler_Lock.Unlock();
				}
			}
			remove
			{
				try
				{
					J_WebSocketOnPongEventHandler_Lock.Lock();
					_OnPong -= value;
				}
				finally
				{
					J_WebSocketOnPongEventHandler_Lock.Unlock();
				}
			}
		}
		
		#endregion
		
		#region Private Members
		
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Janus.Comms.WebSocket).FullName);
		/// <summary>
		/// Request target written into the upgrade line; ConnectTo sets it, while _path holds the
		/// Initialise value that Connect passes in.
		/// </summary>
		private string Path = "";

		// Pre-negotiation message
		private string pre_negotiated_buffer = "";
		
		// Actual implemented client
		private SSLSocketClient sslClient;
		/// <summary>
		/// Both clients are built up front and TcpClient picks one by _ssl at every read, so SSL
		/// must not change between connect and disconnect or handler removal targets the other
		/// client.
		/// </summary>
		private TCPSocketClient tcpClient;
		
		// Private raw data receive buffer
		private byte[] RXBuffer;
		
		// A place to hold the remains of a previous Message
		private byte[] headerBytes = new byte[36];
		/// <summary>
		/// Holds the payload of non-final fragments until a frame with the FIN bit arrives;
		/// posInSecondaryBuffer counts its bytes.
		/// </summary>
		private byte[] secondaryBuffer;
		private byte[] fullyParsedData;
		
		// number of bytes in the data buffer
		private int posInBuffer;
		private int posInSecondaryBuffer;
		
		// Original connection members
		private string _host;
		private string _path;
		private int _port;
		private int _bufferSize;
		private bool _ssl;
		
#endregion

#region Constructors

		public WebSocket()
		{
			tcpClient = new TCPSocketClient();
			sslClient = new SSLSocketClient();
			customUpgradeHeaders = new Dictionary<string, string>();
		}
		public bool SSL
		{
			get
			{
				return _ssl;
			}
			set
			{
				_ssl = value;
			}
		}
		
		internal void addCustomUpgradeHeader(string key, string value)
		{
			// Dictionary.Add throws on a duplicate key, so each header name can be added once; the
			// headers go into every later upgrade request.
			customUpgradeHeaders.Add(key, value);
		}
		private Dictionary<string, string> customUpgradeHeaders;
#endregion

#region Properties

		private SocketClient TcpClient
		{
			get
			{
				if (_ssl) {
					return sslClient;
				}
				return tcpClient;
			}
		}
		
		public bool IsConnected
		{
			get
			{
				return TcpClient != null && TcpClient.IsConnected;
			}
		}
		
		public int Port
		{
			get
			{
				if (TcpClient != null)
					return TcpClient.Port;
				else
					return 0;
			}
		}
		
		public string RemoteAddress
		{
			get
			{
				if (TcpClient != null)
					return TcpClient.RemoteAddress;
				else
					return "0.0.0.0";
			}
		}
		
		public string LocalAddress
		{
			get
			{
				if (TcpClient != null)
					return TcpClient.LocalAddress;
				else
					return "0.0.0.0";
			}
		}
#endregion

#region Public Methods

		/// <summary>
		/// Stores the target for Connect only; the receive buffers are not allocated until
		/// ConnectTo.
		/// </summary>
		public void Initialise(string host, int port, int bufferSize, string Path)
		{
			DBG.i("Initialise ip = " + host + " port = " + port);
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
			_path = Path;
		}
		
		
		/* Pre Negotiation Functions */
		private void pre_negotiated_ConnectionChange(Socket j_Socket, Socket.J_SocketStatus clientSocketStatus)
		{
			DBG.d("Pre negotiated ConnectionChange: " + clientSocketStatus);
			if (J_SocketStatus.CONNECTED == clientSocketStatus) {
				// The socket is up but not yet a WebSocket: build the HTTP/1.1 upgrade request,
				// which ends with an empty line.
				string upgradeString = "GET " + Path + " HTTP/1.1\r\n";
				upgradeString += "Host: " + RemoteAddress + ":" + Port + "\r\n";
				upgradeString += "Upgrade: websocket\r\n";
				upgradeString += "Connection: Upgrade\r\n";
				// Sec-WebSocket-Key is the base64 form of 16 random bytes, as RFC 6455 requires.
				byte[] secKeyArray = new byte[16];
				Random random = new Random();
				for (int i = 0; i < 16; i++) {
					secKeyArray[i] = (byte)random.Next(0, 256);
				}
				upgradeString += "Sec-WebSocket-Key: " + Convert.ToBase64String(secKeyArray) + "\r\n";
				upgradeString += "Origin: null\r\n";
				upgradeString += "Sec-WebSocket-Version: 13\r\n";
				foreach (KeyValuePair<string, string> entry in customUpgradeHeaders) {
					upgradeString += entry.Key + ": " + entry.Value +"\r\n";
				}
				upgradeString += "Cache-Control: no cache\r\n";
				
				upgradeString += "\r\n";
				DBG.v("Upgrade Request: \r\n" + upgradeString);
				// RXBuffer exists here because ConnectTo allocates it before attaching this
				// handler.
				Array.Clear(RXBuffer, 0, RXBuffer.Length);
				TcpClient.SendData(System.Text.Encoding.ASCII.GetBytes(upgradeString));
			} else {
				// Non-connected states pass straight through; a drop before the upgrade finishes
				// also removes the pre-negotiation handlers.
				Raise_SocketStatusChange(this, clientSocketStatus);
				if (J_SocketStatus.DISCONNECTED == clientSocketStatus) {
					if (onConnectionStatusChanged != null) {
						onConnectionStatusChanged(false);
					}
					TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
					TcpClient.DataRX -= pre_negotiated_RX;
					TcpClient.DataTX -= pre_negotiated_TX;
				}
			}
		}
		
		private void pre_negotiated_RX(Socket j_Socket, byte[] theData)
		{
			// Accumulates the response across reads until the blank line ending the headers
			// appears.
			pre_negotiated_buffer += System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);
			if (pre_negotiated_buffer.Contains("\r\n\r\n")) {
				DBG.v("Upgrade Response: \r\n" + pre_negotiated_buffer);
				
				// Handlers are detached before the status is checked, so no later byte reaches
				// this method for either outcome.
				TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
				TcpClient.DataRX -= pre_negotiated_RX;
				TcpClient.DataTX -= pre_negotiated_TX;
				// The response must start with this exact status line; anything else, e.g. 400 Bad
				// Request, closes the socket.
				if (pre_negotiated_buffer.IndexOf("HTTP/1.1 101 Switching Protocols") == 0) {
					TcpClient.SocketStatusChange += ConnectionChange;
					TcpClient.DataRX += RX;
					TcpClient.DataTX += TX;
					Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
					if(onConnectionStatusChanged != null) {
						onConnectionStatusChanged(true);
					}
					// a first frame can come in the same read as the answer: it follows the header's end
					byte[] rest = new byte[pre_negotiated_buffer.Length - pre_negotiated_buffer.IndexOf("\r\n\r\n") - 4];
					// ASCII decoding maps each byte to one char, so string length equals bytes
					// read, and the terminator completed in this read, so leftover frame bytes are
					// the tail of theData; e.g. a 130-char buffer with the blank line at index 123
					// leaves 3 bytes.
					Array.Copy(theData, theData.Length - rest.Length, rest, 0, rest.Length);
					// RX ignores an empty array, so this does nothing when nothing followed the
					// headers.
					RX(this, rest);
				} else {
					TcpClient.Disconnect();
					Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
					if(onConnectionStatusChanged != null) {
						onConnectionStatusChanged(false);
					}
				}
				// Cleared for either outcome so the next connection starts with an empty response.
				pre_negotiated_buffer = "";
			}
		}
		
		private void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
		{
			DBG.d("Sent: " + numberOfBytes);
		}
		
		private void ConnectionChange(Socket j_Socket, Socket.J_SocketStatus clientSocketStatus)
		{
			DBG.d("ConnectionChange: " + clientSocketStatus);
			Raise_SocketStatusChange(this, clientSocketStatus);
			if (J_SocketStatus.DISCONNECTED == clientSocketStatus) {
				if (onConnectionStatusChanged != null) {
					onConnectionStatusChanged(false);
				}
				// Removes both the framed and the pre-negotiation handlers so the next ConnectTo
				// attaches one fresh set; removing a delegate that is not attached does nothing.
				TcpClient.DataRX -= RX;
				TcpClient.DataTX -= TX;
				TcpClient.SocketStatusChange -= ConnectionChange;
				TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
				TcpClient.DataRX -= pre_negotiated_RX;
				TcpClient.DataTX -= pre_negotiated_TX;
			}
		}
		
		private void RX(Socket j_Socket, byte[] theData)
		{
			if (theData.Length > 0) {
				DBG.d("Received: " + theData.Length + " bytes");
				try {
					// Array.Copy throws when the data would run past the end of RXBuffer; the
					// catch then drops the connection.
					Array.Copy(theData, 0, RXBuffer, posInBuffer, theData.Length);
					posInBuffer += theData.Length;
					// Frames are parsed after every append, so complete ones leave RXBuffer as
					// soon as they arrive.
					AddDataToSecondBuffer();
					DBG.v("Bytes in buffer: " + posInBuffer);
					
				} catch (Exception e) {
					DBG.e("Exception doing copy: " + e.ToString());
					TcpClient.Disconnect();
				}
			}
		}
		
		private void TX(Socket j_Socket, int numberOfBytes)
		{
			// Simple logging
			DBG.d("Sent: " + numberOfBytes + " bytes");
			// Raise our Event
			Raise_TX(this, numberOfBytes);
		}

		private byte [] ToWebSocketPacket(byte[] theData)
		{
			// Four random bytes used as the masking key, since client-to-server frames are masked.
			byte[] headerPacket = new byte[4];
			byte[] headerLength;
			// The length byte carries the mask bit 0x80: 5 bytes gives 0x85, while 300 bytes gives
			// 0xFE (0x80|126) followed by 0x01 0x2C, a 16-bit big-endian length.
			if (theData.Length < 126) {
				headerLength = new byte[1];
				headerLength[0] = (byte)(0x80 | theData.Length);
			} else if (theData.Length <= 0xFFFF) {
				headerLength = new byte[3];
				headerLength[0] = 0xFE;
				headerLength[1] = (byte)(theData.Length >> 8);
				headerLength[2] = (byte)(theData.Length & 0xFF);
			} else {
				// Payloads over 65535 bytes, which would need the 64-bit length form, produce an
				// empty array.
				return new byte[0];
			}
			Random random = new Random();
			for (int i = 0; i < 4; i++) {
				headerPacket[i] = (byte)random.Next(0, 256);
			}
			
			// Layout is opcode byte, length bytes, mask, then masked payload; a 5-byte payload
			// gives 1+1+4+5 = 11 bytes.
			byte[] webSocketPacket = new byte[1 + headerLength.Length + headerPacket.Length + theData.Length];
			
			//0x81 == FIN && OP_CODE == TEXT
			webSocketPacket[0] = 0x81; 
			int j = 1;
			for (int i = 0; i < headerLength.Length; i++) {
				webSocketPacket[j] = headerLength[i];
				j++;
			}
			for (int i = 0; i < headerPacket.Length; i++) {
				webSocketPacket[j] = headerPacket[i];
				j++;
			}
			for (int i = 0; i < theData.Length; i++) {
				webSocketPacket[j] = (byte)(theData[i] ^ headerPacket[i % 4]);
				j++;
			}
			return webSocketPacket;
		}
		
		/// <summary>
		/// Parses as many complete frames from the front of RXBuffer as are present, shifting each
		/// consumed frame out and looping while bytes remain; a partial frame stays in place for
		/// the next RX call.
		/// </summary>
		private void AddDataToSecondBuffer()
		{
			byte[] extractedData = new byte[0];
		
			bool masked = false;
			bool repeat = false;
			
			//calculate length of response message. initially set to invalid length.
			int length = -1;
			int lengthSize = 0;
			
			do {
				repeat = false;
				if (posInBuffer != 0) {
					// The top nibble of the first byte must be 0x0 or 0x8 (reserved bits clear,
					// FIN either way); anything else empties the buffer and drops the connection.
					if (0x0 != RXBuffer[0] >> 4 && 0x8 != RXBuffer[0] >> 4) {
						posInBuffer = 0;
						TcpClient.Disconnect();
						return;
					}
					if (posInBuffer >= 2) {
						 if ((RXBuffer[1] & 0b10000000) == 0b10000000) {
							masked = true;
						}
						// Low 7 bits below 126 are the length itself, with a 2-byte header; 126
						// and 127 announce 16-bit and 64-bit lengths.
						length = (RXBuffer[1] & 0b01111111);
						if (length < 126) {
							lengthSize = 2;
						} else if (126 == length) {
							// Until enough header bytes arrive, length keeps the marker 126 or 127
							// and lengthSize stays 0, so the completeness check fails because
							// posInBuffer is then below 4 or 10.
							if (posInBuffer >= 4) {
								length = RXBuffer[2] << 8;
								length += RXBuffer[3];
								lengthSize = 4;
							}
						} else if (127 == length && posInBuffer >= 10 ) {
							long longLength = 0;
							for (int b = 2; b < 10; b++) {
								longLength = (longLength << 8) | RXBuffer[b];
							}
							// A 64-bit length larger than the buffer, or one that reads as
							// negative, cannot fit and closes the connection.
							if (longLength < 0 || longLength > RXBuffer.Length) {
								DBG.e("Frame length " + longLength + " exceeds buffer of " + RXBuffer.Length + " bytes");
								posInBuffer = 0;
								TcpClient.Disconnect();
								return;
							}
							length = (int)longLength;
							lengthSize = 10;
						}
					}
					
					if (masked == true) {
						// A masked frame has its 4-byte key right after the length bytes, so the
						// payload starts 4 bytes later.
						lengthSize += 4;
					}
					
					if (-1 != length && length + lengthSize > RXBuffer.Length) {
						DBG.e("Frame length " + length + " exceeds buffer of " + RXBuffer.Length + " bytes");
						posInBuffer = 0;
						TcpClient.Disconnect();
						return;
					}
					
					//check if we have all of the packet
					if (-1 != length && posInBuffer >= length + lengthSize) {
						byte[] mask = new byte[4];
						if (masked == true) {
							mask[0] = RXBuffer[lengthSize - 4];
							mask[1] = RXBuffer[lengthSize - 3];
							mask[2] = RXBuffer[lengthSize - 2];
							mask[3] = RXBuffer[lengthSize - 1];
						}
						int opCode = (RXBuffer[0] & 0x0F);
						byte[] pong;
						switch (opCode) {
							case 0x0: //continuation
							case 0x1: //text
							case 0x2: //binary
								long k = 0;
								// A first byte above 0x7F means FIN is set: this final frame is
								// joined after any buffered fragments and delivered.
								if (RXBuffer[0] > 0x7F) {
									extractedData = new byte[posInSecondaryBuffer + length];
									if (0 != posInSecondaryBuffer) {
										for (k = 0; k < posInSecondaryBuffer; k++) {
											extractedData[k] = secondaryBuffer[k];
										}
									}
									for (long i = lengthSize, j = k; i < length + lengthSize; i++, j++) {
										extractedData[j] = RXBuffer[i];
										if (masked == true) {
											extractedData[j] = (byte)(extractedData[j] ^ mask[(i - lengthSize) % 4]);
										}
									}
									if (0 != posInSecondaryBuffer) {
										posInSecondaryBuffer = 0;
									}
								} else {
									// Non-final fragments are appended to secondaryBuffer; copying
									// stops once it is full.
									for (long i = lengthSize, j = k; i < length + lengthSize && posInSecondaryBuffer < secondaryBuffer.Length; i++, j++) {
										secondaryBuffer[posInSecondaryBuffer] = RXBuffer[i];
										if (masked == true) {
											secondaryBuffer[posInSecondaryBuffer] = (byte)(secondaryBuffer[posInSecondaryBuffer] ^ mask[j % 4]);
										}
										posInSecondaryBuffer++;
									}
								}
								break;
							case 0x8: //connection closed
								TcpClient.Disconnect();
								extractedData = new byte[0];
								break;
							case 0x9: //PING
								// the pong carries the ping's data
								pong = new byte[length];
								for (int i = 0; i < length; i++) {
									pong[i] = (byte)(RXBuffer[lengthSize + i] ^ mask[i % 4]);
								}
								pong = ToWebSocketPacket(pong);
								pong[0] = 0x8A;
								TcpClient.SendDataASync(pong);
								extractedData = new byte[0];
								break;
							case 0xA: //PONG
								try {
									J_WebSocketOnPongEventHandler_Lock.Lock();
									if (_OnPong != null) {
										_OnPong(this);
									}
								} finally {
									J_WebSocketOnPongEventHandler_Lock.Unlock();	
								}
								extractedData = new byte[0];
								break;
						}
						
						//clear the first message which we have extracted
						int totalLength = length + lengthSize;
						// Shifts the remaining bytes to the front; e.g. 10 buffered bytes after a
						// 7-byte frame leave 3 at index 0 and trigger another pass.
						Array.Copy(RXBuffer, totalLength, RXBuffer, 0, posInBuffer - totalLength);
						posInBuffer = posInBuffer - totalLength;
						if (posInBuffer != 0) {
							repeat = true;
						}
					}
				}
				// Only final data frames fill extractedData; control frames and non-final
				// fragments leave it empty.
				if (extractedData.Length != 0) {
					Raise_RX(this, extractedData);
					if (onReceivedFromNetwork != null) {
						onReceivedFromNetwork(extractedData);
					}
					fullyParsedData = new byte[0];
				}
				extractedData = new byte[0];
			} while (repeat);
		}
		
		public void Connect()
		{
			ConnectTo(_host, _port, _bufferSize, _path);
		}
		
		public void ConnectTo(string host, int port, int bufferSize, string path)
		{
			Path = path;
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			// Fresh buffers of bufferSize for each connect; a frame plus its header must fit in
			// RXBuffer or the connection is dropped.
			RXBuffer = new Byte[bufferSize];
			secondaryBuffer = new Byte[bufferSize];
			posInSecondaryBuffer = posInBuffer = 0;
			
			// Lets catch connection messages so we can send the pre-negotiated
			TcpClient.SocketStatusChange += pre_negotiated_ConnectionChange;
			TcpClient.DataRX += pre_negotiated_RX;
			TcpClient.DataTX += pre_negotiated_TX;
			

			// The socket's CONNECTED status then triggers the upgrade request in
			// pre_negotiated_ConnectionChange.
			TcpClient.ConnectTo(host, port, bufferSize);
		}
		
		public void ConnectTo(string host, int port, string path)
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
		}
		
		public override void ConnectTo(string host, int port)
		{
			throw new System.NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
		}
		
		public override void ConnectTo(string host, int port, int bufferSize)
		{
			throw new System.NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
		}
			
		public override void Disconnect()
		{
			DBG.i("Disconnecting: " + RemoteAddress + ":" + Port);
			pre_negotiated_buffer = "";
			// The socket is closed only when connected; the DISCONNECTED status then arrives
			// through whichever handlers are attached.
			if (IsConnected) {
				TcpClient.Disconnect();
			}
		}
		
		public override void SendData(byte[] theData)
		{
			DBG.d("To Send:" + System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length));
			
			byte [] webSocketMessage = ToWebSocketPacket(theData);
			
			// Despite its name, this also sends asynchronously, as one framed text message.
			TcpClient.SendDataASync(webSocketMessage);
		}
		
		public override void SendDataASync(byte[] theData)
		{
			byte [] webSocketMessage = ToWebSocketPacket(theData);
			
			TcpClient.SendDataASync(webSocketMessage);
		}
		
		public void SendPing()
		{
			byte[] webSocketMessage = ToWebSocketPacket(System.Text.Encoding.ASCII.GetBytes("PING"));
			// Replaces the 0x81 text opcode byte with 0x89 (FIN plus ping); the server's reply
			// surfaces as OnPong.
			webSocketMessage[0] = 0x89;
			
			TcpClient.SendDataASync(webSocketMessage);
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
