/*
 * Finds hosts on the local network, connects to one over SSH as root, and installs or removes a
 * remote package, besides running UDP diagnostics against it. The constructor fills the address
 * list from a broadcast discovery that blocks for a few seconds. The connect button must succeed
 * before install or uninstall, because both use the shared SshClient in client and their grids
 * stay disabled until then. Diagnostics go through Diagnostics.SendCommand, and the parse methods
 * turn the reply text into a CommandResponse.
 */
using System;
using System.Net;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;

using Renci.SshNet;
using Renci.SshNet.Common;

namespace _3cx_install {
	public partial class MainWindow : Window {
		/// <summary>
		/// Set by the connect probe; it decides which of the install and uninstall grids is
		/// enabled.
		/// </summary>
		private bool installed = false;
		private SshClient client;

		public MainWindow() {
			InitializeComponent();

			UninstallGrid.IsEnabled = InstallGrid.IsEnabled = false;

			List<_3CXInstance> instances = _3CXFind.Locate();
			if ( instances != null ) {
				// Only the addresses of discovered hosts are listed. DiagnosticsGrid is enabled
				// when at least one host replied, since diagnostics need no SSH session.
				ipAddresses.ItemsSource = from i in instances select i.IPAddress;
				ipAddresses.SelectedIndex = 0;

				DiagnosticsGrid.IsEnabled = true;
			}

			startDiag.IsEnabled = false;

			// Items show their Key, and SelectedValue yields the Value that startDiagButton_Click
			// switches on.
			diagnosticType.DisplayMemberPath = "Key";
			diagnosticType.SelectedValuePath = "Value";
			diagnosticType.Items.Add(new KeyValuePair<string, string>("Ping ValneZa", "PING"));
			diagnosticType.Items.Add(new KeyValuePair<string, string>("SFTP", "SFTPTEST"));
		}

		private void Install_Click(object sender, RoutedEventArgs e) {
			installKey.BorderBrush = Brushes.Gray;
			installKey.Text = installKey.Text.Trim();

			// A key passes only when, after trimming, it starts with 'I' and is exactly 9
			// characters long, such as I12345678.
			if ( installKey.Text == "" || !installKey.Text.StartsWith("I") || installKey.Text.Length != 9 ) {
				MessageBox.Show("You need to specify a valid install key", "Invalid install key");
				installKey.BorderBrush = Brushes.Red;

				return;
			}

			// The remote shell runs the script text that wget prints. If wget fails, the
			// substitution yields 'exit 1', so bash exits with status 1 and the check below
			// reports an error.
			SshCommand command = client.CreateCommand("bash -c \"$(wget -O - https://valneza.example/api/settings/Get3CXInstall?installKey=" + Uri.EscapeDataString(installKey.Text.Trim()) + " || echo exit 1)\"");
			try {
				command.Execute().Trim();
				if ( command.ExitStatus != 0 ) {
					MessageBox.Show("Installation error " + command.Error, "Error");
					return;
				}
				MessageBox.Show("Installation successful", "Success");

				InstallGrid.IsEnabled = false;
				UninstallGrid.IsEnabled = true;
			} catch ( Exception err ) {
				MessageBox.Show("Installation error " + err.ToString(), "Error");
			}
		}

		private void Uninstall_Click(object sender, RoutedEventArgs e) {
			SshCommand command = client.CreateCommand("valneza-3cx -u");
			try {
				command.Execute().Trim();
				if ( command.ExitStatus != 0 ) {
					MessageBox.Show("Uninstall error " + command.Error, "Error");
					return;
				}
				MessageBox.Show("Uninstallation successful", "Success");

				UninstallGrid.IsEnabled = false;
				InstallGrid.IsEnabled = true;
			} catch ( Exception err ) {
				MessageBox.Show("Uninstall error " + err.ToString(), "Error");
			}	
		}

		private void testButton_Click(object sender, RoutedEventArgs e) {
			ipAddresses.BorderBrush = Brushes.Gray;

			if ( ipAddresses.Text == "" ) {
				MessageBox.Show("You need to specify a valid IP address", "Invalid IP address");
				ipAddresses.BorderBrush = Brushes.Red;

				return;
			}

			// Any earlier session is disposed before a new one replaces it, so reconnecting does
			// not leave the old one open.
			client?.Dispose();
			client = new SshClient(ipAddresses.Text, "root", rootPassword.Password);
			client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);

			try {
				client.Connect();
				// stderr is merged so that a missing valneza-3cx shows up as 'command not found'
				// in the output; the first line is the hostname.
				string[] rets = client.CreateCommand("hostname && valneza-3cx --help 2>&1").Execute().Trim().Split('\n');
				// Counts as installed only when the output is exactly two lines and the second
				// lacks that message.
				installed = (rets.Length == 2 && !rets[1].Contains("command not found"));

				MessageBox.Show("Successfully connected to '" + rets[0] + "'");

				UninstallGrid.IsEnabled = installed;
				InstallGrid.IsEnabled = !installed;
				DiagnosticsGrid.IsEnabled = true;
			} catch ( SshOperationTimeoutException ) {
				MessageBox.Show("Timeout error connecting to " + ipAddresses.Text, "Error");
			} catch ( SshAuthenticationException ) {
				MessageBox.Show("Invalid root password", "Error");
			} catch ( Exception err ) {
				MessageBox.Show("An error occurred trying to connect to your 3CX instance:" + err.ToString(), "Error");
			}
		}

		private async void startDiagButton_Click(object sender, RoutedEventArgs e) {
			// The controls stay disabled while the test runs, which lasts the full timeout, and
			// are enabled again at the end.
			diagnosticType.IsEnabled = startDiag.IsEnabled = false;

			// SelectedValue is set here because startDiag is only enabled after a selection is
			// made.
			switch ( diagnosticType.SelectedValue.ToString().ToUpper() ) {
				case "PING": {
					// Ping is fairly quick
					string s = await Diagnostics.SendCommand("PING", ipAddresses.Text, 5000, commandProgress);

					switch ( ParsePingResponse(s) ) {
						case Diagnostics.CommandResponse.Ok: {
							MessageBox.Show("Ping test succeeded", "Success");
							break;
						}

						case Diagnostics.CommandResponse.Error: {
							MessageBox.Show("Ping test failed:\n" + s, "Failure");
							break;
						}

						case Diagnostics.CommandResponse.ExecError:
						case Diagnostics.CommandResponse.Timeout: {
							MessageBox.Show("Ping test timed out. Try again", "Error");
							break;
						}
					}

					break;
				}

				case "TRACEROUTE": {
					MessageBox.Show("TROUTE");
					break;
				}

				case "SFTPTEST": {
					// SFTP gets a 15000 ms wait against the ping's 5000 ms.
					string s = await Diagnostics.SendCommand("SFTPTEST", ipAddresses.Text, 15000, commandProgress);

					switch ( ParseSFTPResponse(s) ) {
						case Diagnostics.CommandResponse.Ok: {
							MessageBox.Show("SFTP test succeeded", "Success");
							break;
						}

						case Diagnostics.CommandResponse.Error: {
							MessageBox.Show("SFTP test failed:\n" + s, "Failure");
							break;
						}

						case Diagnostics.CommandResponse.ExecError:
						case Diagnostics.CommandResponse.Timeout: {
							MessageBox.Show("SFTP test timed out. Try again", "Error");
							break;
						}
					}

					break;
				}
			}

			diagnosticType.IsEnabled = startDiag.IsEnabled = true;
		}

		Diagnostics.CommandResponse ParsePingResponse(string commandResponseString) {
			// SendCommand returns null when nothing was received or the send failed.
			if ( string.IsNullOrEmpty(commandResponseString) ) {
				return Diagnostics.CommandResponse.Timeout;
			}

			// Fields: transmitted, received, packet loss, time
			string[] resultFields = commandResponseString.Trim().Split('\n');
			if ( resultFields.Length < 2 ) {
				return Diagnostics.CommandResponse.ExecError;
			}

			// Takes the first line that mentions 'transmitted' and splits it on commas. For '5
			// packets transmitted, 5 received, 0% packet loss, time 4005ms' the third field trims
			// to '0% packet loss' and gives Ok. A line with an extra errors field has 5 parts and
			// gives ExecError.
			string[] fields = (from l in resultFields where l.Trim().ToLower().Contains("transmitted") select l).FirstOrDefault()?.Split(',') ?? new string[0];
			if ( fields.Length != 4 ) {
				return Diagnostics.CommandResponse.ExecError;
			}

			if ( fields[2].Trim().ToUpper() != "0% PACKET LOSS" ) {
				return Diagnostics.CommandResponse.Error;
			}

			return Diagnostics.CommandResponse.Ok;
		}

		Diagnostics.CommandResponse ParseSFTPResponse(string commandResponseString) {
			if ( string.IsNullOrEmpty(commandResponseString) ) {
				return Diagnostics.CommandResponse.Timeout;
			}

			string[] resultFields = commandResponseString.Trim().Split('\n');
			if ( resultFields.Length < 1 ) {
				return Diagnostics.CommandResponse.ExecError;
			}

			// Only the first line is checked, and it must start with 'Connected to' to give Ok.
			if ( !resultFields[0].StartsWith("Connected to") ) {
				return Diagnostics.CommandResponse.Error;
			}

			return Diagnostics.CommandResponse.Ok;
		}

		private void diagnosticType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			startDiag.IsEnabled = true;
		}
	}
}
