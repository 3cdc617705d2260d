/*
 * Code-behind for the main window; it only loads the XAML, and Caliburn.Micro pairs it with
 * MainViewModel by name.
 */
using System.Windows;

namespace BMWFlash {
	public partial class MainView : Window {
		public MainView() {
			this.InitializeComponent();
		}
	}
}
