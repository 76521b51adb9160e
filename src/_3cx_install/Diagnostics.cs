/*
 * Sends one ASCII command by UDP to a host on port 48080 and collects one reply on local port
 * 55556, returning it as text or null. A UDP.UdpRecvContext hands the receiving socket to
 * UDP.ReceiveCallback, which fills in sResponse. The method reads sResponse only after the whole
 * wait has run.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace _3cx_install {
	class Diagnostics {
		public enum CommandResponse {
			ExecError	= 0,
			Ok			= 1,
			Error		= 2,
			Timeout		= 3
		}

		public async static Task<string> SendCommand(string command, string ipAddress, int timeoutMs = 5000, ProgressBar commandProgress = null) {
			// The receiver is armed before the send so that an early reply is still caught.
			IPEndPoint ipEndPointRecv = new IPEndPoint(IPAddress.Any, 55556);
			UdpClient udp_client_recv = new UdpClient(ipEndPointRecv);
			UDP.UdpRecvContext urc = new UDP.UdpRecvContext();
			urc.ipEndpoint = ipEndPointRecv;
			urc.udpClient = udp_client_recv;
			udp_client_recv.BeginReceive(new AsyncCallback(UDP.ReceiveCallback), urc);

			UdpClient udp_client_send = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
			try {
				await udp_client_send.SendAsync(Encoding.ASCII.GetBytes(command), command.Length, new IPEndPoint(IPAddress.Parse(ipAddress), 48080));
			} catch {
				udp_client_recv.Close();
				udp_client_send.Close();
				return null;
			}

			if ( commandProgress != null ) {
				commandProgress.IsIndeterminate = false;
				commandProgress.Value = commandProgress.Maximum = timeoutMs;
			}

			// The wait always runs to the end, even once a reply has come in. With 5000 ms the
			// loop runs 51 times, about 5.1 s, and the bar drops by 100 each step.
			while ( timeoutMs >= 0 ) {
				timeoutMs -= 100;
				await Task.Delay(100);

				if ( commandProgress != null ) {
					commandProgress.Dispatcher.Invoke(new Func<double>(() => {
						return commandProgress.Value -= 100;
					}), System.Windows.Threading.DispatcherPriority.Background);
				}
			}

			udp_client_recv.Close();
			udp_client_send.Close();

			return urc.sResponse;
		}
	}
}
