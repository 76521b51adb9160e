/*
 * Both classes test over real UDP sockets on loopback: one plays a peer that answers Locate's
 * broadcast, and the other sends a datagram into the receive callback and polls for its text.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;

using Xunit;

using _3cx_install;

// Run only inside a network namespace with loopback alone: Locate broadcasts to 255.255.255.255.
public class DiscoveryTests {
	[Fact]
	public async Task LocateListsTheHostsThatAnswerTheBroadcast() {
		// With nobody listening yet, Locate is expected to return null rather than an empty list.
		Assert.Null(_3CXFind.Locate());

		using ( UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Any, 48080)) ) {
			peer.Client.ReceiveTimeout = 10000;
			// The peer replies from a background task so it can answer while Locate is still
			// waiting.
			Task answer = Task.Run(() => {
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				Assert.Equal("HELLO3CX", Encoding.ASCII.GetString(peer.Receive(ref sender)));

				IPEndPoint locator = new IPEndPoint(sender.Address, 55556);
				// The bare HELLOBACK goes first; Assert.Single expects only the three-field reply
				// to yield an instance, with its third field as ServiceStatus.
				foreach ( string reply in new[] { "HELLOBACK", "HELLOBACK,1,Running" } ) {
					peer.Send(Encoding.ASCII.GetBytes(reply), reply.Length, locator);
				}
			});

			List<_3CXInstance> instances = _3CXFind.Locate();
			await answer;

			_3CXInstance instance = Assert.Single(instances);
			Assert.Equal("127.0.0.1", instance.IPAddress);
			Assert.Equal("Running", instance.ServiceStatus);
		}
	}
}

public class DiagnosticsReplyTests {
	[Fact]
	public void ReceiveCallbackKeepsTheReplyText() {
		IPEndPoint ipEndPointRecv = new IPEndPoint(IPAddress.Loopback, 0);
		using ( UdpClient udpClientRecv = new UdpClient(ipEndPointRecv) )
		using ( UdpClient agent = new UdpClient() ) {
			UDP.UdpRecvContext urc = new UDP.UdpRecvContext();
			urc.ipEndpoint = ipEndPointRecv;
			urc.udpClient = udpClientRecv;
			udpClientRecv.BeginReceive(new AsyncCallback(UDP.ReceiveCallback), urc);

			string reply = "Connected to 127.0.0.1.\nsftp> bye";
			agent.Send(Encoding.ASCII.GetBytes(reply), reply.Length, (IPEndPoint)udpClientRecv.Client.LocalEndPoint);

			// Polls at most 50 times at 100 ms, about five seconds, because the callback sets
			// sResponse on another thread.
			for ( int i = 0; i < 50 && urc.sResponse == null; i++ ) {
				Thread.Sleep(100);
			}
			Assert.Equal(reply, urc.sResponse);
		}
	}
}
