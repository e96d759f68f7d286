using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Sockets;

namespace Zalmevik.SolraFen.Util.RPC
{
	public class RPCServer
	{
		private const int RECEIVE_TIMEOUT = 4;
		private const int RECEIVE_WAIT_TIME_INITIAL = 10;
		private const int RECEIVE_WAIT_TIME_INCREMENT = 10;
		private const int RECEIVE_BUFFER_SIZE = 512;

		private IPAddress	m_host = null;
		private int			m_port = 0;
		private NetworkStream	m_tcpStream = null;
		private Socket		m_tcpSocket = null;
		private Socket		m_udpSocket = null;
		private IPEndPoint	m_lastInteractedHost = null;
		private ProtocolType	m_protocol = ProtocolType.Tcp;

		public RPCServer(IPAddress host, int port) : this(host, port, ProtocolType.Tcp)
		{
		}

		public RPCServer(IPAddress host, int port, ProtocolType protocol)
		{
			Initialize(host, port, protocol);
		}

		private void Initialize(IPAddress host, int port, ProtocolType protocol)
		{
			m_host = host;
			m_port = port;
			m_protocol = protocol;
		}

		~RPCServer()
		{
			Disconnect();
		}

		public void Connect()
		{		
			if(m_protocol == ProtocolType.Tcp && m_tcpStream == null)
			{
				Trace.Information("Connecting to {0} at {1}", m_host, m_port);
				// Initialize Socket parameters
				IPEndPoint remoteEndpoint = new IPEndPoint(m_host, m_port);
				m_tcpSocket = null;

				// A secure port can only be connected to with a port number between 1024 and 1 inclusive
                // We need to try to bind every single secure port in the range
				Random portGenerator = new Random();
                int tryCount = 0;
				do
				{
					m_tcpSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    m_tcpSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,RECEIVE_TIMEOUT);

                    int localPort = portGenerator.Next(1022) + 1;
                    Trace.Information("Binding to local port {0}...", localPort);

					try
                    {
						IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, localPort);
                        m_tcpSocket.Bind(localEndpoint);
                        m_tcpSocket.Connect(remoteEndpoint);
                    }
					catch (SocketException se)
					{
						if (se.ErrorCode != (int)System.Net.Sockets.SocketError.AddressAlreadyInUse)
						{
							Trace.Error("Failed to connect the RPC server", se);
							throw se;
						}
                        Trace.Information("Bind to local port {0} failed", localPort);
					}
                    tryCount ++;
				}
                while (!m_tcpSocket.Connected && tryCount <= 1024); // Try all (1024) the ports available to bind to, otherwise try any port

                if (!m_tcpSocket.Connected)
                {
					IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, 0x0);
                    m_tcpSocket.Bind(localEndpoint);
                    m_tcpSocket.Connect(remoteEndpoint);
                }

                Trace.Information("Connected to {0} from {1}", m_tcpSocket.RemoteEndPoint, m_tcpSocket.LocalEndPoint);

				m_tcpStream = new NetworkStream(m_tcpSocket);

                m_lastInteractedHost = remoteEndpoint;
			} // With TCP: the "connection server" is the remote host
			else if(m_protocol == ProtocolType.Udp && m_udpSocket == null)
			{ //With UDP, we don't have a connection server
				// Initialize Socket parameters
				m_udpSocket = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				m_udpSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Broadcast,1);
				m_udpSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,RECEIVE_TIMEOUT);
			}
		}

		public void Disconnect()
		{
			if(m_tcpStream != null)
			{
				m_tcpSocket.Close();
				m_tcpSocket = null;
				m_tcpStream.Close();
				m_tcpStream = null;
				Trace.Information("RPC server disconnected");
			}
		}

		public RPCResponse Execute(RPCRequest request)
		{
			return Execute(request, 4 * 1000);
		}

		public RPCResponse Execute(RPCRequest request, int timeout)
		{
			Connect();
			Send((byte[])request);
			RPCResponse response = Receive(timeout);
			return response;
		}

		// Gets the address of the last server we received or sent data from
		public IPEndPoint Server
		{
			get {return m_lastInteractedHost;}
		}

		private void Send(byte[] data)
		{
			if (m_protocol == ProtocolType.Tcp)
			{
				SendTCP(data);
			}
			else if (m_protocol == ProtocolType.Udp)
			{
				SendUDP(data);
			}
			else
			{
				throw new ApplicationException("Protocol not supported.");
			}
		}

		private void SendTCP(byte[] data)
		{
			byte[] newData = null;

			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] dataLen = XDRPacket.GetByteArrayFromInteger(data.Length);
				dataLen[0] = (byte)(dataLen[0] | 0x80);
				
				memoryStream.Write(dataLen, 0, dataLen.Length);
				memoryStream.Write(data, 0, data.Length);
				
				newData = memoryStream.ToArray();
			}

			{
				StringBuilder sb = new StringBuilder();
				
				for (int i = 0; i < newData.Length; i++)
				{
					sb.AppendFormat("{0,2:x2}", newData[i]);
				}
				
				Trace.Information("Sending TCP packet [{0}]: {1}", newData.Length, sb.ToString());
			}
				
			m_tcpStream.Write(newData, 0, newData.Length);
		}

		private void SendUDP(byte[] data)
		{
			IPEndPoint remoteEndpoint = new IPEndPoint(m_host, m_port);
			int bytesSent = 0;
			
			bytesSent = m_udpSocket.SendTo(data, remoteEndpoint);
			
			// Assign value to the last interacted host
			m_lastInteractedHost = remoteEndpoint;
			
			if (bytesSent != data.Length)
			{
				string message = string.Format("Incorrect number of bytes sent.  {0} bytes out of {1} bytes sent.", bytesSent, data.Length);
				throw new ApplicationException(message);
			}
		}

		private RPCResponse Receive(int timeout)
		{
			RPCResponse response = null;
			MemoryStream buffer = new MemoryStream();

			if (m_protocol == ProtocolType.Tcp)
			{
				buffer = ReceiveTCP(timeout);
			}
			else if (m_protocol == ProtocolType.Udp)
			{
				buffer = ReceiveUDP(timeout);
			}
			else
			{
				throw new ApplicationException("Protocol not supported.");
			}

			if(buffer != null)
			{
				response = new RPCResponse(buffer);
			}

			return response;
		}

		private MemoryStream ReceiveTCP(int timeout)
		{
			MemoryStream memoryStream = null;

			byte[] recordFragmentMarker = new Byte[4];
			Byte[] tmpBuffer = new Byte[RECEIVE_BUFFER_SIZE];

			bool lastFragmentReceived = false;

			if(IsDataReceived(timeout))
			{
				m_tcpSocket.ReceiveTimeout = Math.Max(timeout, RECEIVE_TIMEOUT);
				while (!lastFragmentReceived)
				{
					m_tcpStream.Read(recordFragmentMarker, 0, 4);

					// Parse packet,see RFC 1014 (XDR), RFC 1057 (RPC)
					lastFragmentReceived = ((recordFragmentMarker[0] & 0x80) != 0);
					recordFragmentMarker[0] = (byte)(recordFragmentMarker[0] & 0x7f);
					int incomingPacketLength = XDRPacket.GetIntegerFromByteArray(recordFragmentMarker);
					while (incomingPacketLength > 0)
					{
						int bytesToRead = Math.Min(incomingPacketLength, tmpBuffer.Length);
						int bytesRead = m_tcpStream.Read(tmpBuffer, 0, bytesToRead);
						if (bytesRead == 0)
						{
							throw new ApplicationException("Connection closed before the full fragment was received.");
						}
						incomingPacketLength = incomingPacketLength - bytesRead;

						// Report an error if the number of bytes read was bigger than expected
						if(incomingPacketLength < 0) 
						{
							throw new ApplicationException(string.Format("Incorrect number of bytes read.  Read ahead of {0} bytes.", Math.Abs(incomingPacketLength)));
						}

						// Create a memory stream to store the entire reply
						if (memoryStream == null)
						{
							memoryStream = new MemoryStream();
						}

						// Write only the number of bytes that were read.
						memoryStream.Write(tmpBuffer, 0, bytesRead);
					} 

					OnProgressChange();
				}
			}

			OnCompleted();

			return memoryStream;
		}

		private MemoryStream ReceiveUDP(int timeout)
		{
			MemoryStream memoryStream = null;
    
			// This is needed for recieve from to actually work since it acts as an OUT param for the remote endpoint
			IPEndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);

			if (IsDataReceived(timeout))
			{
				Byte[] buffer = new Byte[ushort.MaxValue + 1];
				int len = buffer.Length;
				// The remote endpoint is an Out param
				EndPoint castRemoteEndpoint = remoteEndpoint;

				while (len == buffer.Length)
				{
					len = m_udpSocket.ReceiveFrom(buffer, ref castRemoteEndpoint);
					m_lastInteractedHost = (IPEndPoint)castRemoteEndpoint;

					// Create a memory stream to store the entire reply
					if (memoryStream == null)
					{
						memoryStream = new MemoryStream();
					}
						
					memoryStream.Write(buffer, 0, len);
						
					OnProgressChange();
				}
			}

			OnCompleted();

			return memoryStream;
		}

		private bool IsDataReceived(int timeout)
		{
			bool dataReceived = false;
			bool checkTimeOver = false;
			int start = Environment.TickCount;

			int sleepTime = RECEIVE_WAIT_TIME_INITIAL;
			int incrementValue = RECEIVE_WAIT_TIME_INCREMENT;

			while (!dataReceived && !checkTimeOver)
			{
				if (m_protocol == ProtocolType.Tcp)
				{
					dataReceived = m_tcpStream.DataAvailable;
				}
				else if (m_protocol == ProtocolType.Udp)
				{
					dataReceived = (m_udpSocket.Available > 0);
				}
				else
				{
					dataReceived = true;
				}

				if (!dataReceived)
				{
					System.Threading.Thread.Sleep(sleepTime);
					sleepTime += incrementValue;
					incrementValue += 10;
				}

				int end = Environment.TickCount;
				checkTimeOver = ((end - start) >= timeout);
			}
			
			return dataReceived;
		}

		public event EventHandler ProgressChanged;
		public event EventHandler Completed;

		protected void OnProgressChange()
		{
			if (ProgressChanged != null)
			{
				ProgressChanged(this, EventArgs.Empty);
			}
		}

		protected void OnCompleted()
		{
			if (Completed != null)
			{
				Completed(this, EventArgs.Empty);
			}
		}
	}
}
