/*
 * WPF application class; its constructor adds nothing to the base Application.
 */
using System.Windows;
using System.Windows.Controls;

namespace _3cx_install {
	public partial class App : Application {
		public App() {

		}
	}
}
