/*
 * Sends a UTF-8 string over TCP to a configured host and port, preceded by a fixed 64-byte header.
 * It then reads back a status word, a length word and that many reply bytes. The properties set
 * the host, port, station and request numbers, string ID and send timeout, and should be set
 * before GetSign is called. GetSign opens and closes its own socket on each call and returns 0 on
 * success or a nonzero code. The reply text or the last error message is left in the public retStr
 * field.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;


namespace com.bratanix
{

	////////////////////////////////////////////////////////////////////////////////////////
	// cTAXCLIENT Class													                      //
	////////////////////////////////////////////////////////////////////////////////////////

	[ClassInterfaceAttribute(ClassInterfaceType.None)]
	public class cTAXCLIENT
	{

		/************************************
		 * private variables	             *
		 ************************************/

		private int m_port = 20100;  // TCP port
		private int m_stationId;     // station int ID
		private int m_requestId;     // incremental - requestID
		private string m_IP;          // Hostname or IP address
		/// <summary>
		/// Send timeout in milliseconds; zero or below leaves the socket's default in place.
		/// </summary>
		private int m_timeout;       // Timeout connection
		private string m_strid;      // String ID usually "IMAGER1"

        /// <summary>
        /// Reset to empty at the start of every GetSign call; afterwards holds the decoded reply on
        /// success, or the message of the last caught exception.
        /// </summary>
        public string retStr; 
		/************************************
		 * constructor                      *
		 ************************************/


		public cTAXCLIENT() // constructor
		{
			// Copied as UTF-8 into header bytes 8 to 55, so an ID longer than 48 bytes makes
			// Array.Copy throw and GetSign return -9.
			m_strid = "IMAGER1"; // the string ID
		}


		/************************************
		 *	Public Properties               *
		 ************************************/

		public int StationID {      // The StationID
			get {
				return m_stationId; 
			}
			set { 
				m_stationId = value;
			}
			}


		/// <summary>
		/// GetSign only reads this value into the header and never changes it; the caller sets each
		/// request's number.
		/// </summary>
		public int RequestID {      // The last Request ID
			get {
				return m_requestId; 
			}
			set { 
				m_requestId = value;
			}
			}

		public string IP {         // The hostname or IP address of iTAXPAD
			get {   
				return m_IP;
			}
			set {
				m_IP = value;
			}
			}

		public int Port {          // the TCP port
			get {   
				return m_port ;
				}
			set {
				m_port = value ;
				}
			}

		public string StrId {          // The String id
			get {   
				return m_strid ;
				}
			set {
				m_strid = value ;
				}
			}


		public int TimeOut {    //      The socket send timeout
			get {   
				return m_timeout;
				}
			set {
				m_timeout = value ;
			}

			}

		/************************************
		 *	Public methods                  *
		 ************************************/


		public int GetSign( string src )
		{
			Socket s = null;
			IPEndPoint serverEP;
			IPAddress ipAddress = null;

			System.Text.Encoding encoding = System.Text.Encoding.UTF8;

			byte [] bytOut      = encoding.GetBytes(src);
			byte [] bytIn       = new byte[1024];
			byte [] bytStOut;
			byte [] Header      = new byte[64];

			int status          = -9;
			int Reclength       =0;

			ArrayList RetBytes = new ArrayList();

			retStr             = ""; 


			try
			{

				System.Net.IPAddress[] hostIPList = null;

				try
				{
					
					IPHostEntry hostIPs = System.Net.Dns.GetHostEntry(IP);
					hostIPList = hostIPs.AddressList;
				}
				catch
				{
					
				}

				// A failed or empty DNS lookup returns -3 with retStr still empty.
				if (hostIPList==null || hostIPList.Length==0 )  
				{
					
					return -3;
				}

				// Each resolved address is tried in order; the first one that connects gets the
				// request and ends the loop, and a failed connect records its message and moves on
				// to the next address.
				for (int i=0; i<hostIPList.Length; i++)
				{
					 ipAddress    = hostIPList[i];
					 serverEP   = new IPEndPoint(ipAddress, m_port);

					try
					{
						s = new Socket(ipAddress.AddressFamily, SocketType.Stream,ProtocolType.Tcp);
					}
					catch(Exception e)
					{
						retStr  = e.Message;
						// A socket that cannot be created ends the call at once, without trying
						// the remaining addresses.
						return -2;
					}

					try
					{
						s.Connect(serverEP);
					}
					catch(Exception e)
					{
						retStr = e.Message;
						s.Close();
						continue;
					}

					if (!s.Connected)
					{
						s = null;
					}
					else
					{
						 if(m_timeout >0)
						 {
							s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, m_timeout);
						 }

					
						 // Header layout: bytes 0-3 hold the constant 258, 4-7 the payload length
						 // in bytes, 8-55 the string ID, 56-59 the station ID and 60-63 the
						 // request ID. Integers are big-endian, and unused ID bytes stay zero.
						 bytStOut   = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(258));
						 Array.Copy(bytStOut,0,Header,0,bytStOut.Length);
						
						 bytStOut   = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytOut.Length));
						 Array.Copy(bytStOut,0,Header,4,bytStOut.Length);

						 bytStOut   = encoding.GetBytes(m_strid);
						 Array.Copy(bytStOut,0,Header,8,bytStOut.Length);

						bytStOut   = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_stationId));
						Array.Copy(bytStOut,0,Header,56,bytStOut.Length);

						bytStOut   = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_requestId));
						Array.Copy(bytStOut,0,Header,60,bytStOut.Length);	

						s.Send(Header,Header.Length,SocketFlags.None);
						s.Send(bytOut,bytOut.Length,SocketFlags.None);
					
						break;
					}
					
				}
				
				// When every connect failed, s is the last closed socket, which reports not
				// connected, so the call returns -4.
				if(!s.Connected)
				{
					return -4;
				}
	
				bytStOut     = new byte[4];
				
				// The first reply word is the status; a read of fewer than 4 bytes returns -9.
				int nLen     = s.Receive(bytStOut,4,SocketFlags.None);
				
				if (nLen<4 )
				{
					s.Close();
					return -9; 
				}
				
			


				// The reply words arrive big-endian, so they are reversed to host order on
				// little-endian machines.
				if(BitConverter.IsLittleEndian)
				{
						Array.Reverse(bytStOut, 0, 4);
				}
				
				status       = BitConverter.ToInt32(bytStOut,0);
					
				// Any nonzero status from the server is passed back to the caller unchanged.
				if (status != 0)
				{
					s.Close();
					return status;
				}

				nLen    = s.Receive(bytStOut,4,SocketFlags.None);
				
				if (nLen<4)
				{
					s.Close();
					return -9; 
				}
				
				if(BitConverter.IsLittleEndian)
				{
					Array.Reverse(bytStOut, 0, 4);
				}
				
				Reclength   = BitConverter.ToInt32(bytStOut,0);

				
				while(Reclength >0)
				{

					if ((nLen  = s.Receive(bytIn,bytIn.Length,SocketFlags.None))==0)
					{
						break;
					}
					
					Reclength-=nLen;
					bytStOut     = new byte[nLen];

					Array.Copy(bytIn,0,bytStOut,0,nLen);
					RetBytes.AddRange(bytStOut);
	
				}

				s.Close();
			}

			catch (Exception e)
			{
				// Any exception returns -9, with the message in retStr.
				retStr   = e.Message;
				if (s != null)
				{
					s.Close();
				}
				return -9;
			}

			if (Reclength>0)
			{
				return -9; 
			}

			retStr     = encoding.GetString( (byte[])RetBytes.ToArray(typeof(byte)),0,RetBytes.Count);
			return 0;

		} //end GetSign

	} // end cTAXCLIENT
										
                      
} // end com.bratanix namespace
