using System;
using System.Net;
using System.Collections;
using System.Net.Sockets;
using Zalmevik.SolraFen.Util.Unix;

namespace Zalmevik.SolraFen.Util.RPC
{
	public class NISServer : RPCServer
	{
		public class KeyVal
		{
			public string key;
			public string val;
		}

		// Program Number of NIS
		public const int PROG = 100004;
		// Version Number of NIS
		public const int VERS = 2;

		// Constant of Known NIS Map
        public const string USER_MAP = "passwd.byname";
        public const string GROUP_MAP = "group.byname";
        public const string COMPUTER_MAP = "hosts.byname";

		// Procedures 
		public enum Procedure
		{
			NULL =0,
			DOMAIN =1,
			DOMAIN_NOACK =2,
			MATCH =3,
			FIRST =4,
			NEXT =5,
			XFR =6,
			CLEAR =7,
			ALL =8,
			MASTER =9,
			ORDER =10,
			MAPLIST =11
		}

		// NIS Search State
		public enum State
		{
			// Constant for True and False of NIS Server
			TRUE =1,
			NOMORE =2,
			FALSE =0,
			// Error in searching for Map
			// No such Map in Domain 
			NOMAP =-1,
			// Domain not supported 
			NODOM =-2,
			// no such key in map 
			NOKEY =-3,
			// badly formed arguments 
			BADOP =-4,
			// decoding error in server;supplied map  
			BADDB = -5,
			// generic NIS server error 
			YPERR = -6,
			// request arguments bad 
			BADARGS = -7,
			// NIS server version mismatch - server can't supply requested service. 
			VERS = -8,
		}

		// NIS Transfer Map State
		public enum XFRState
		{
			YPXFR_SUCC = 1,
			YPXFR_AGE = 2,
			YPXFR_NOMAP = -1,
			YPXFR_NODOM = -2,
			YPXFR_RSRC = -3,
			YPXFR_RPC = -4,
			YPXFR_MADDR = -5,
			YPXFR_YPERR = -6,
			YPXFR_BADARGS = -7,
			YPXFR_DBM = -8,
			YPXFR_FILE = -9,
			YPXFR_SKEW = -10,
			YPXFR_CLEAR = -11,
			YPXFR_FORCE = -12,
			YPXFR_XFRERR = -13,
			YPXFR_REFUSED = -14,
		}

		private static string GetErrorMessage(State state)
		{
			string message = null;
			switch (state)
			{
				case State.NOMAP:
					message = "No such map in domain";
					break;
				case State.NODOM:
					message = "Domain not supported";
					break;
				case State.NOKEY:
					message = "No such key in map";
					break;
				case State.BADOP:
					message = "Invalid operation";
					break;
				case State.BADDB:
					message = "Server data base is bad";
					break;
				case State.YPERR:
					message = "NIS server error";
					break;
				case State.BADARGS:
					message = "Request arguments bad";
					break;
				case State.VERS:
					message = "NIS server version mismatch - server can't supply requested service.";
					break;
				default:
					message = string.Format("Unknown error: {0}", state);
					break;
			}
			return message;
		}

		public NISServer(IPAddress host, int port) : this(host, port, ProtocolType.Tcp)
		{
		}
		
		public NISServer(IPAddress host, int port, ProtocolType protocol) : base(host, port, protocol)
		{
		}
		#region NIPROC_NULL  

		public static XDRPacket CreateDataNull()
		{
			return null;
		}

		/// <summary>
		/// Do nothing, just test for the existence of a NIS server
		/// </summary>
		public void Null()
		{
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.NULL);
			req.AddArgument(CreateDataNull());
			RPCResponse resp = Execute(req);
			if (resp == null) 
			{
				throw new ApplicationException("No reply obtained from server.");
			}
			resp.ValidateResult();
		}
		#endregion
		#region NIPROC_DOMAIN
		public static XDRPacket CreateDataDomain(string domain)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			return data;
		}

		/// <summary>
		/// Parse the response data from domain query
		/// </summary>
		/// <param name="response">the data to be parsed</param>
		/// <returns>true if domain is bound properly, false otherwise</returns>
		public static bool ParseResponseDomain(XDRPacket response)
		{
			bool supported = false;
			if (response != null)
			{
				supported = response.GetBoolean();
			}
			return supported;
		}

		/// <summary>
		/// Test if a domain is supported
		/// </summary>
		/// <param name="domain">the domain</param>
		/// <returns>true if a domain is bound properly, false otherwise</returns>
		public bool Domain(string domain)
		{
			bool supported = false;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.DOMAIN);
			req.AddArgument(CreateDataDomain(domain));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				supported = ParseResponseDomain(resp.Results);
			}
			return supported;
		}
		#endregion
		#region NIPROC_DOMAIN_NONACK
		public static XDRPacket CreateDataDomainNonAck(string domain)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			return data;
		}

		/// <summary>
		/// Parse the response data from domain_nonack query
		/// </summary>
		/// <param name="response">the data to be parsed</param>
		/// <returns>true if domain is bound properly, false otherwise</returns>
		public static bool ParseResponseDomainNonAck(XDRPacket response)
		{
			bool supported = false;
			if (response != null)
			{
				supported = response.GetBoolean();
			}
			return supported;
		}

		/// <summary>
		/// Test if a domain is supported. Will return very fast.
		/// </summary>
		/// <param name="domain">the domain</param>
		/// <returns>true if a domain is bound properly, false otherwise</returns>
		public bool DomainNonAck(string domain)
		{
			bool supported = false;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.DOMAIN_NOACK);
			req.AddArgument((XDRPacket)CreateDataDomainNonAck(domain));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				supported = ParseResponseDomainNonAck(resp.Results);
			}
			return supported;
		}
		#endregion
		#region NIPROC_MATCH
		public static XDRPacket CreateDataMatch(string domain, string map, string key)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			data.Append(map);
			data.Append(key);
			return data;
		}

		/// <summary>
		/// Parse the response data from value query
		/// </summary>
		/// <param name="response">the data to be parsed</param>
		/// <returns>the value of the return key</returns>
		public static string ParseResponseMatch(XDRPacket response)
		{
			string val = null;
			State state = (State)response.GetInteger();
			if (state == State.TRUE)
			{
				val = response.GetString();
			}
			else
			{
				throw new ApplicationException("NIS returned state: "+state);
			}
			return val;
		}

		/// <summary>
		/// Return the NIS value according to a NIS map and a key
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <param name="map">the NIS map</param>
		/// <param name="key">the NIS key</param>
		/// <returns>the found value</returns>
		public string Match(string domain, string map, string key)
		{
			string val = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.MATCH);
			req.AddArgument(CreateDataMatch(domain, map, key));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				val = ParseResponseMatch(resp.Results);
			}
			return val;
		}
		#endregion
		#region NIPROC_FIRST
		public static XDRPacket CreateDataFirst(string domain, string map)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			data.Append(map);
			data.Append("");
			return data;
		}

		/// <summary>
		/// Parse the response data from first query
		/// </summary>
		/// <param name="response">the data to be parsed</param>
		/// <returns>the first KeyVal pair</returns>
		public static KeyVal ParseResponseFirst(XDRPacket response)
		{
			KeyVal kv = new KeyVal();
			State state = (State)response.GetInteger();
			if (state == State.TRUE)
			{
				kv.val = response.GetString();
				kv.key = response.GetString();
			}
			else
			{
				throw new ApplicationException("NIS returned state: "+state);
			}
			return kv;
		}

		/// <summary>
		/// Return the first NIS KeyVal pair according to a NIS map
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <param name="map">the NIS map</param>
		/// <returns>the first KeyVal pair</returns>
		public KeyVal First(string domain, string map)
		{
			KeyVal kv = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.FIRST);
			req.AddArgument(CreateDataFirst(domain, map));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				kv = ParseResponseFirst(resp.Results);
			}
			return kv;
		}
		#endregion
		#region NIPROC_NEXT
		public static XDRPacket CreateDataNext(string domain, string map, string key)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			data.Append(map);
			data.Append(key);
			return data;
		}

		public static KeyVal ParseResponseNext(XDRPacket response)
		{
			KeyVal kv = new KeyVal();
			State state = (State)response.GetInteger();
			if (state == State.TRUE)
			{
				kv.val = response.GetString();
				kv.key = response.GetString();
			}
			else
			{
				throw new ApplicationException("NIS returned state: "+state);
			}
			return kv;
		}

		/// <summary>
		/// Return the next NIS KeyVal pair according to a NIS map and the last key
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <param name="map">the NIS map</param>
		/// <param name="lastKey">the last NIS key</param>
		/// <returns>the next KeyVal pair</returns>
		public KeyVal Next(string domain, string map, string lastKey)
		{
			KeyVal kv = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.NEXT);
			req.AddArgument(CreateDataNext(domain, map, lastKey));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				kv = ParseResponseNext(resp.Results);
			}
			return kv;
		}
		#endregion
		#region NIPROC_XFR
		private XFRState XFR(string domain, string map)
		{
			return XFRState.YPXFR_YPERR;
		}
		#endregion
		#region NIPROC_CLEAR
		public static RPCRequest CreateDataClear()
		{
			return null;
		}

		/// <summary>
		/// Close map
		/// </summary>
		public void Clear()
		{
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.CLEAR);
			req.AddArgument((XDRPacket)CreateDataClear());
			RPCResponse resp = Execute(req);
			if (resp == null) 
			{
				throw new ApplicationException("No reply obtained from server.");
			}
			resp.ValidateResult();
		}
		#endregion
		#region NIPROC_ALL
		public static XDRPacket CreateDataAll(string domain, string map)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			data.Append(map);
			return data;
		}

		public static Hashtable ParseResponseAll(XDRPacket response)
		{
			Hashtable vv = null;
			bool more = response.GetBoolean();
			while (more)
			{
				NISServer.State state = (State)response.GetInteger();
				string val = response.GetString().TrimEnd(new char[]{(char)0});
				string key = response.GetString().TrimEnd(new char[]{(char)0});
				more = response.GetBoolean();//More record from server

				if (state == State.TRUE)
				{
					if (vv == null)
					{
						vv = new Hashtable();
					}
					vv.Add(key, val);
				}
				else if ((int)state < 0)
				{
				//There are two states of listing: the listing process is going on; the listing process is done.
				//Under the latter state, the server will return no data and a negative error number. So we should
				//handle this error in special.
					Trace.Warning("YP_ALL() returned: {0}", state);
					throw new ApplicationException(GetErrorMessage(state));
				}
				
			} // loop result from server
			if (response.Position < response.Length)
			{// We're at the end normally, get all the error  message from server
				State  state = (State)response.GetInteger();
				response.GetString();//skip
				response.GetString();//skip
				more = response.GetBoolean();//More record from server
				if((int)state < 0){
					Trace.Warning("YP_ALL() returned: {0}", state);
					throw new ApplicationException(GetErrorMessage(state));
				}
			}//This branch is to make sure all records from server is read, reason is not to break following call to server

			return vv;
		}

		/// <summary>
		/// Get a complete map from the NIS server
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <param name="map">the NIS map</param>
		/// <returns>the hashtable contains the map</returns>
		public Hashtable All(string domain, string map)
		{
			Hashtable vv = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.ALL);
			req.AddArgument(CreateDataAll(domain, map));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				vv = ParseResponseAll(resp.Results);
			}
			return vv;
		}
		#endregion
		#region NIPROC_MASTER
		private string Master(string domain, string map)
		{
			return null;
		}

		#endregion
		#region NIPROC_ORDER
		private int Order(string domain, string map)
		{
			return 0;
		}
		#endregion

		#region NIPROC_MAPLIST
		public static XDRPacket CreateDataMapList(string domain)
		{
			XDRPacket data = new XDRPacket();
			data.Append(domain);
			return data;
		}

		public static string[] ParseResponseMapList(XDRPacket response)
		{
			ArrayList mapList = new ArrayList();

			State state = (State)response.GetInteger();
			if (state != State.TRUE)
			{
				throw new ApplicationException("Cannot retrieve map list from server: " + state);
			}

			bool more = response.GetBoolean();
			while (more)
			{
				string map = response.GetString();
				more = response.GetBoolean();
				mapList.Add(map);
			}
		
			return (string[])mapList.ToArray(Type.GetType("System.String"));
		}

		/// <summary>
		/// Return the available NIS map list of a domain
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <returns>the map list of given domain</returns>
		public string[] MapList(string domain)
		{
			string[] mapList = null;
			RPCRequest req = new RPCRequest(PROG, VERS, (int)Procedure.MAPLIST);
			req.AddArgument((XDRPacket)CreateDataMapList(domain));
			RPCResponse resp = Execute(req);
			if (resp != null) 
			{
				resp.ValidateResult();
				mapList = ParseResponseMapList(resp.Results);
			}
			return mapList;
		}
		#endregion

		#region Get_Map_Functions
		
		/// <summary>
		/// Return the available NIS user information in a domain
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <returns>the user list</returns>
		public ArrayList GetUsers(string domain)
		{
			ArrayList users = new ArrayList();
			Hashtable hash = All(domain, USER_MAP);

			if (hash != null)
			{
				User u;
				foreach (string username in hash.Keys)
				{
					u = User.CreateInstanceFromString((string)hash[username]);
					u.Username = username;
					users.Add(u);
				}
			}
			return users;
		}

		/// <summary>
		/// Return the available NIS group information in a domain
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <returns>the group list</returns>
		public ArrayList GetGroups(string domain)
		{
			ArrayList groups = new ArrayList();
			Hashtable hash = All(domain, GROUP_MAP);

			if (hash != null)
			{
				Group g;
				foreach (string groupname in hash.Keys)
				{
					g = new Group((string)hash[groupname]);
					g.GroupName = groupname;
					groups.Add(g);
				}
			}
			return groups;
		}

		/// <summary>
		/// Return the available host information in a domain
		/// </summary>
		/// <param name="domain">the domain of NIS server</param>
		/// <returns>the host list</returns>
		public ArrayList GetComputers(string domain)
		{
			ArrayList computers = new ArrayList();
			Hashtable hash = All(domain, COMPUTER_MAP);

			if (hash != null)
			{
				Computer c;
				foreach (string computername in hash.Keys)
				{
					c = new Computer((string)hash[computername]);
					if (c.IsLoopBack == false)
					{//Skipping loopback
						c.HostName = computername;
						computers.Add(c);
					}
				}
			}
			return computers;
		}
		#endregion

		public static NISServer GetNISServerByServer(IPAddress host)
		{
			return GetNISServerByServer(host, ProtocolType.Tcp);
		}
		
		public static NISServer GetNISServerByServer(IPAddress host, ProtocolType protocol)
		{
			PMAPServer portmap = new PMAPServer(host, protocol);
			int port = portmap.GetPort(PROG, VERS, protocol);
			portmap.Disconnect();
			NISServer nisServer = new NISServer(host, port, protocol);
			return nisServer;
		}

		/// <summary>
		/// Helper to construct NISServer
		/// </summary>
		/// <param name="hostname">the name of the host of the NIS server</param>
		/// <returns>the constructed NISServer object</returns>
		public static NISServer GetNISServerByServer(string hostname)
		{
			return GetNISServerByServer(hostname, ProtocolType.Tcp);
		}
		
		public static NISServer GetNISServerByServer(string hostname, ProtocolType protocol)
		{
			IPHostEntry iphost;
			try
			{
				iphost = Dns.GetHostEntry(hostname);
			}
			// Lets try and provide some more useful error messages.
			catch (ArgumentNullException)
			{
				throw new ApplicationException("Empty nis server.");
			}
			catch (ArgumentOutOfRangeException)
			{
				throw new ApplicationException("The size of nis server is too long. It cannot be longer than 126 characters.");
			} 
			catch (ArgumentException)
			{
				throw new ApplicationException(string.Format("Invalid nis server: {0}.", hostname));
			}
			catch (SocketException e)
			{
				Trace.Error("Unknown nis server", e); 
				throw new ApplicationException(string.Format("Unknown nis server {0}.\nReason:{1}", hostname, e.Message));
			}

			if(iphost.AddressList.Length <= 0)
			{
				throw new ApplicationException(string.Format("Cannot resolve host name: {0}", hostname));
			}

			IPAddress ns = iphost.AddressList[0];

			return GetNISServerByServer(ns, protocol);
		}

		/// <summary>
		/// Helper to construct NISServer
		/// </summary>
		/// <param name="domain">the name of the active domain</param>
		/// <returns>the constructed NISServer object</returns>
		public static NISServer GetNISServerByDomain(string domain)
		{
			return GetNISServerByDomain(domain, ProtocolType.Tcp);
		}
		
		public static NISServer GetNISServerByDomain(string domain, ProtocolType protocol)
		{
			NISServer nisServer = null;
			PMAPServer portmap = new PMAPServer(IPAddress.Broadcast, ProtocolType.Udp);
			XDRPacket request = (XDRPacket)CreateDataDomainNonAck(domain); //getting RPC request to send to NIS server
			XDRPacket response = portmap.CallIt(PROG, VERS, (int)Procedure.DOMAIN_NOACK, request); //sending the request and getting the response

			if (ParseResponseDomainNonAck(response)) //if domain is bound, good
			{
				IPAddress host = portmap.Server.Address;
				nisServer = GetNISServerByServer(host, protocol);
			}
			portmap.Disconnect();

			if (nisServer == null)
			{
				throw new ApplicationException(string.Format("Unknown nis domain {0}.", domain));
			}
			return nisServer;
		}
	}
}
