/*
 * Holds the state that a receive call shares with its callback, and stores the first datagram that
 * arrives as ASCII text.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace _3cx_install {
	public class UDP {
		public class UdpRecvContext {
			public IPEndPoint ipEndpoint;
			public UdpClient udpClient;
			public string sResponse;
		}

		public static void ReceiveCallback(IAsyncResult asyncResult) {
			UdpClient udpClient = ((UdpRecvContext)(asyncResult.AsyncState)).udpClient;
			IPEndPoint ipEndpoint = ((UdpRecvContext)(asyncResult.AsyncState)).ipEndpoint;

			// Client is null once the socket is closed. The callback does not re-arm, so only one
			// reply is kept.
			if ( udpClient.Client == null ) {
				return;
			}

			try {
				Byte[] receiveBytes = udpClient.EndReceive(asyncResult, ref ipEndpoint);
				((UdpRecvContext)(asyncResult.AsyncState)).sResponse = Encoding.ASCII.GetString(receiveBytes);
			} catch {}
		}	
	}
}
