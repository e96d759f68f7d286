using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;

namespace Zalmevik.SolraFen.Util.RPC
{
	public class PMAPServer : RPCServer
	{
		// Port number of portmapper
		public const int PORT = 111;
		// Program Number of portmapper
		public const int PROG = 100000;
		// Version Number of portmapper
		public const int VERS = 2;
		
		public struct MapEntry
		{
			public int prog;
			public int vers;
			public ProtocolType protocol;
			public int port;
		}

		private enum Protocol {
			Unknown = 0,
			TCP = 6,
			UDP = 17,
		}
		// Procedures 
		public enum Procedure
		{
			NULL =0,
			SET =1,
			UNSET =2,
			GETPORT =3,
			DUMP =4,
			CALLIT =5
		}

		public PMAPServer(IPAddress host) : this(host, ProtocolType.Tcp)
		{
		}
		
		public PMAPServer(IPAddress host, ProtocolType protocol) : base(host, PORT, protocol)
		{
		}
		#region PMAPPROC_NULL  

		/// <summary>
		/// Do nothing, just test for the existence of a portmapper server
		/// </summary>
		public void Null()
		{
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.NULL);
			RPCResponse resp = Execute(req);
			if (resp == null) 
			{
				throw new ApplicationException("No reply obtained from server.");
			}
			resp.ValidateResult();
		}
		#endregion
		#region PMAPPROC_SET
		/// <summary>
		/// Register a prog to specific vers, port, protocol
		/// </summary>
		protected bool Set(int prog, int vers, ProtocolType prot, int port)
		{
			bool result = false;
	
			return result;
		}
		#endregion
		#region PMAPROC_UNSET
		public bool Unset(int prog, int vers, ProtocolType prot, int port)
		{
			bool result = false;

			return result;
		}
		#endregion
		#region PMAPPROC_GETPORT

		/// <summary>
		/// Get the port of the prog according to its vers and protocol
		/// </summary>
		/// <param name="prog">the program number</param>
		/// <param name="vers">the version number</param>
		/// <param name="prot">the protocol (TCP/UDP)</param>
		/// <returns>the port number</returns>
		public int GetPort(int prog, int vers, ProtocolType prot)
		{
			int port = -1;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.GETPORT);
			req.AddArgument(prog);
			req.AddArgument(vers);
			req.AddArgument((int)prot);
			req.AddArgument(0);
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				port = resp.Results.GetInteger();
			}
			return port;
		}
		#endregion
		#region PMAPPROC_DUMP
		/// <summary>
		/// Dump all the mapping managed by portmapper
		/// </summary>
		/// <returns>an array of the mappings</returns>
		public MapEntry[] Dump()
		{
			MapEntry[] entries = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.DUMP);
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				ArrayList list = new ArrayList();
				XDRPacket data = resp.Results;
				bool more = data.GetBoolean();
				while (more)
				{
					MapEntry vv;
					vv.prog = data.GetInteger();
					vv.vers = data.GetInteger();
					vv.protocol = (ProtocolType)data.GetInteger();
					vv.port = data.GetInteger();
					list.Add(vv);
					more = data.GetBoolean();
				}
				entries = new MapEntry[list.Count];
				for (int i=0;i<list.Count;i++)
				{
					entries[i] = (MapEntry)list[i];
				}
			}
			return entries;
		}
		#endregion
		#region PMAPPROC_CALLIT
		/// <summary>
		/// Perform a rpc query
		/// </summary>
		/// <param name="prog">the program number</param>
		/// <param name="vers">the version number</param>
		/// <param name="proc">the procedure number in the program</param>
		/// <param name="data">the request parameters</param>
		/// <returns>the result value of the query</returns>
		public XDRPacket CallIt(int prog, int vers, int proc, XDRPacket data)
		{
			XDRPacket result = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.CALLIT);
			req.AddArgument(prog);
			req.AddArgument(vers);
			req.AddArgument(proc);
			req.AddArgument((int)data.Length);
			req.AddArgument(data);
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				XDRPacket reply = resp.Results;
				int port = reply.GetInteger();
				result = reply.GetXDRPacket();
			}
			return result;
		}
		#endregion
	}
}
