/*
 * Discovers hosts by broadcasting HELLO3CX from every local IPv4 address to port 48080, then
 * collecting replies on port 55556 for three seconds. Each reply with a comma becomes a
 * _3CXInstance holding the sender's address; the receive callback adds it under a lock on the
 * static list. Locate returns a copy of that list, or null when it is empty. The list is not
 * cleared, so entries remain across calls.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using System.Management;

namespace _3cx_install {
	public class _3CXInstance {
		public enum Status {
			Ok = 0,
			Error = 1
		}

		public string IPAddress;
		public string ServiceStatus;
		public string OtherStatus;

		public _3CXInstance(List<string> values) {
			// For a reply such as 'HELLOBACK,1,running', values is ['1','running'] and
			// ServiceStatus becomes 'running'; any other shape leaves it null.
			if ( values[0] == "1" && values.Count == 2 ) {		// Service status
				ServiceStatus = values[1];
			}
		}
	}

	public class _3CXFind {
		private static List<_3CXInstance> instances = new List<_3CXInstance>();

		public static List<_3CXInstance> Locate() {
			List<string> localAddresses = GetIPV4Addresses();

			UdpClient[] udpClients = new UdpClient[localAddresses.Count];
			IPEndPoint ipRemote = new IPEndPoint(IPAddress.Broadcast, 48080);
			string query = "HELLO3CX";

			IPEndPoint ipEndPointRecv = new IPEndPoint(IPAddress.Any, 55556);
			UdpClient udpClientRecv = new UdpClient(ipEndPointRecv);
			UDP.UdpRecvContext urc = new UDP.UdpRecvContext();
			urc.ipEndpoint = ipEndPointRecv;
			urc.udpClient = udpClientRecv;
			udpClientRecv.BeginReceive(new AsyncCallback(ReceiveCallback), urc);

			for ( int i = 0; i < localAddresses.Count; i++ ) {
				// Each sender is bound to one local address, so each broadcast goes out with that
				// address as its source.
				udpClients[i] = new UdpClient(new IPEndPoint(IPAddress.Parse(localAddresses[i]), 0));
				udpClients[i].EnableBroadcast = true;
				udpClients[i].Send(Encoding.ASCII.GetBytes(query), query.Length, ipRemote);
			}

			// Sleeps 6 times for 500 ms, blocking the calling thread, which is the UI thread when
			// called from MainWindow's constructor.
			int timer = 3000;

			while ( timer > 0 ) {
				Thread.Sleep(500);
				timer -= 500;
			}

			udpClientRecv.Close();
			foreach ( UdpClient udpClient in udpClients ) {
				udpClient.Close();
			}

			List<_3CXInstance > ret = null;
			lock ( instances ) {
				if ( instances.Count > 0 ) {
					ret = new List<_3CXInstance>(instances);
				}
			}

			return ret;
		}

		private static void ReceiveCallback(IAsyncResult ar) {
			UdpClient udpClient = ((UDP.UdpRecvContext)(ar.AsyncState)).udpClient;
			IPEndPoint ipEndpoint = ((UDP.UdpRecvContext)(ar.AsyncState)).ipEndpoint;

			if ( udpClient.Client == null ) {
				return;
			}

			try {
				Byte[] receiveBytes = udpClient.EndReceive(ar, ref ipEndpoint);
				string returnData = Encoding.ASCII.GetString(receiveBytes);

				// A reply must be longer than 9 characters and contain a comma. Dropping the first
				// field still leaves values at least one entry for the constructor.
				if ( returnData.Length > "HELLOBACK".Length && returnData.Contains(',') ) {
					List<string> values = returnData.Split(',').Skip(1).ToList();
					lock ( instances ) {
						instances.Add(new _3CXInstance(values) { IPAddress = ipEndpoint.Address.ToString() });
					}
				}

				UDP.UdpRecvContext urc = new UDP.UdpRecvContext();
				urc.ipEndpoint = ipEndpoint;
				urc.udpClient = udpClient;
				// Re-arming after each datagram lets several hosts be collected. After Close,
				// EndReceive throws and the empty catch ends the chain.
				udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), urc);
			} catch { }
		}

		private static List<string> GetIPV4Addresses() {
			List<string> ret = new List<string>();
			int watchdog = 30;		// 30 adapters

			ManagementClass  mc = new ManagementClass ("Win32_NetworkAdapterConfiguration");
			foreach ( ManagementObject mo in mc.GetInstances()) {
				if ( mo["IPAddress"] != null) {
					foreach ( string address in (string[])mo["IPAddress"] ) {
						// A dot marks an IPv4 address; IPv6 addresses use colons.
						if ( address.Contains(".")) {
							ret.Add(address);
						}
					}
				}

				// The post-decrement check breaks after the 31st adapter, when watchdog reads 0.
				if ( watchdog-- == 0 ) {
					break;
				}
			}

			return ret;

		}
	}
}
