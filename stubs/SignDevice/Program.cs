// Stand-in for the signing device, which is hardware and is not rebuilt here.
// It answers GetSign's request on 127.0.0.1 so that cTAXCLIENT can be run and tested.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;


namespace com.bratanix
{

	public static class SignDevice
	{

		static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 20100);
			listener.Start();
			Serve(listener);
		}

		// Serves one connection after another until the listener is stopped.
		public static void Serve(TcpListener listener)
		{
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					byte [] header = new byte[64];
					stream.ReadExactly(header);

					// Integers are big-endian; StrId is UTF-8 padded with zero bytes up to offset 56.
					byte [] document = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4))];
					stream.ReadExactly(document);
					string strId     = Encoding.UTF8.GetString(header, 8, 48).TrimEnd('\0');
					int stationId    = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(56));
					int requestId    = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(60));

					if (document.Length == 0)
					{
						WriteInt(stream, 1);
						continue;
					}

					byte [] sign = Encoding.UTF8.GetBytes(strId + " " + stationId + " " + requestId + " " + Convert.ToHexString(SHA1.HashData(document)));
					WriteInt(stream, 0);
					WriteInt(stream, sign.Length);
					stream.Write(sign);
				}
			}
		}

		static void WriteInt(NetworkStream stream, int value)
		{
			byte [] bytes = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(bytes, value);
			stream.Write(bytes);
		}

	}

}
