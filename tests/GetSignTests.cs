using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.bratanix;
using Xunit;


namespace com.bratanix.tests
{

	public class GetSignTests
	{

		// A client pointed at a free loopback port; with a device, the stand-in serves it in-process.
		static cTAXCLIENT Client(TcpListener listener, bool device)
		{
			// Started before Port is read, because port 0 is bound to a real port only once the
			// listener starts.
			listener.Start();
			if (device)
			{
				Task.Run(() => SignDevice.Serve(listener));
			}
			cTAXCLIENT client = new cTAXCLIENT();
			client.IP   = "localhost";
			client.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			return client;
		}

		[Fact]
		public void SignsEachDocumentWithItsRequestId()
		{
			cTAXCLIENT client = Client(new TcpListener(IPAddress.Loopback, 0), true);
			client.StationID = 7;
			// "café" is 4 characters but 5 UTF-8 bytes, so the expected hash checks that the
			// document reaches the device as UTF-8.
			string [] documents = { "first document", "café" };

			for (int i = 0; i < documents.Length; i++)
			{
				client.RequestID = i + 1;
				Assert.Equal(0, client.GetSign(documents[i]));
				string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(documents[i])));
				Assert.Equal("IMAGER1 7 " + (i + 1) + " " + hash, client.retStr);
			}
		}

		[Fact]
		public void ReturnsTheDeviceStatusUnchanged()
		{
			cTAXCLIENT client = Client(new TcpListener(IPAddress.Loopback, 0), true);
			Assert.Equal(1, client.GetSign(""));
			Assert.Equal("", client.retStr);
		}

		[Fact]
		public void UnresolvedHostReturnsMinus3()
		{
			cTAXCLIENT client = new cTAXCLIENT();
			client.IP = "no-such-device.invalid";
			Assert.Equal(-3, client.GetSign("text"));
		}

		[Fact]
		public void RefusedConnectionReturnsMinus4WithTheError()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			cTAXCLIENT client = Client(listener, false);
			// Stopping after the port was read leaves nothing listening there, so the connect is
			// refused.
			listener.Stop();
			Assert.Equal(-4, client.GetSign("text"));
			Assert.NotEqual("", client.retStr);
		}

		// Status 0 and a signature of 10 bytes announced: 3 bytes of it sent, or the connection
		// reset after the status.
		[Theory]
		[InlineData(11, false)]
		[InlineData(4, true)]
		public void CutAnswerReturnsMinus9(int sent, bool reset)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			cTAXCLIENT client = Client(listener, false);
			Task.Run(() =>
			{
				using (TcpClient device = listener.AcceptTcpClient())
				{
					NetworkStream stream = device.GetStream();
					// The 64-byte header plus "text" as 4 UTF-8 bytes, read in full before
					// answering.
					stream.ReadExactly(new byte[64 + 4]);
					stream.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 10, 65, 66, 67 }, 0, sent);
					if (reset)
					{
						// Resets once the client has had time to read the status.
						Thread.Sleep(500);
						// A zero linger timeout resets the connection rather than closing it
						// gracefully.
						device.Client.Close(0);
					}
				}
			});
			Assert.Equal(-9, client.GetSign("text"));
		}

	}

}
