/*
 * Code-behind for the confirm-write window; it only loads the XAML, and Caliburn.Micro pairs it
 * with ConfirmWriteViewModel by name.
 */
using System.Windows;

namespace BMWFlash {
	public partial class ConfirmWriteView : Window {
		public ConfirmWriteView() {
			this.InitializeComponent();
		}
	}
}
