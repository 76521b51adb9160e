// Stand-in for WMI (System.Management), which exists only on Windows; the tests compile it, the program uses the real one.
// It answers from this machine's network interfaces: one object per interface, "IPAddress" holding that interface's addresses.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace System.Management {
	public class ManagementClass {
		private string path;

		public ManagementClass(string path) {
			this.path = path;
		}

		public IEnumerable<ManagementObject> GetInstances() {
			if ( path != "Win32_NetworkAdapterConfiguration" ) {
				throw new NotSupportedException("No stand-in for WMI class " + path);
			}

			foreach ( NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces() ) {
				string[] addresses = (from a in adapter.GetIPProperties().UnicastAddresses select a.Address.ToString()).ToArray();
				yield return new ManagementObject(addresses.Length > 0 ? addresses : null);
			}
		}
	}

	public class ManagementObject {
		private string[] ipAddress;

		public ManagementObject(string[] ipAddress) {
			this.ipAddress = ipAddress;
		}

		public object this[string propertyName] {
			get {
				if ( propertyName != "IPAddress" ) {
					throw new NotSupportedException("No stand-in for WMI property " + propertyName);
				}
				return ipAddress;
			}
		}
	}
}
