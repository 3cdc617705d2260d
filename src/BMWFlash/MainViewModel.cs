/*
 * Drives the main window: identifying the ECU, reading its flash to a file, writing a chosen file
 * after the confirm dialog, and checking a file offline. Each action resets the status lines and
 * returns early while the static Flash.CommInProcess is set. Reads and writes run on a background
 * task while a second watcher task copies the static progress, status and error fields of Flash
 * into bound properties until the process completes or a critical error appears. The Can
 * properties act as Caliburn.Micro guards for the same-named actions.
 */
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using FlashModel;
using FlashObjects;
using Microsoft.Win32;
using VehicleConnector;
using Brush = System.Windows.Media.Brush;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace BMWFlash {
	/// <summary>
	/// Exported to MEF so the bootstrapper can build it as the root view model, with IWindowManager
	/// supplied through the importing constructor.
	/// </summary>
	[Export(typeof(MainViewModel))]
	public class MainViewModel : PropertyChangedBase {
		private Flash _flash;
		CancellationTokenSource _cancellationTokenSource;
		private IVehicleConnector _vehicleConnector;
		
		private bool _forceWriteComplete;
		
		private readonly IWindowManager _windowManager;
		
		private double _progressValue;
		private string _status1;
		private string _status2;
		private ECUInfo _ecuInfo;
		private bool _canReadFlash;
		private bool _canWriteFlash;
		private bool _canWriteMap;
		private Brush _statusColor;
		private int _progressMax;
		private string _title;

		[ImportingConstructor]
		public MainViewModel(IWindowManager windowManager) {
			_windowManager = windowManager;
			_vehicleConnector = new DCAN();
			SetStatusColor(Colors.White);

			// Initial bar maximum, used until the watcher task copies Flash.ProgressMax.
			ProgressMax = 2179071;

			var version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
			Title = "PrilaTro.com Flash " + version;
		}

		/// <summary>
		/// Each call made while no read or write runs builds a fresh Flash and an empty ECUInfo.
		/// The info is filled only when neither cable nor module is reported missing.
		/// </summary>
		public void IdEcu() {
			ProgressValue = 0;
			Status1 = "";
			Status2 = "";
			SetStatusColor(Colors.White);

			// The reset above runs before this check, so a call during a transfer still clears the
			// status lines before returning.
			if(Flash.CommInProcess)
				return;

			EcuInfo = new ECUInfo();
			// The Flash is built around the empty ECUInfo, but EcuInfo is then replaced by the
			// object PopulateECUInfo returns.
			_flash = new Flash(_vehicleConnector, _ecuInfo);
			
			switch(_flash.IdentifyECU()) {
				case CommStatus.NoCable:
					Status2 = "Cable is not present";
					SetStatusColor(Colors.Red);
					break;
				case CommStatus.NoModule:
					Status2 = "Could not connect to the control module";
					SetStatusColor(Colors.Red);
					break;
				case CommStatus.OK:
				default:
					EcuInfo = _flash.PopulateECUInfo();

					if(EcuInfo.ModulePresent) {
						Status2 = "Control module found";
						CanReadFlash = true;
						CanWriteFlash = true;

						// A part number starting FFFF, e.g. FFFF1234, marks recovery mode: writing
						// stays enabled but reading is turned off. A part number of exactly four
						// characters is not tested.
						if(EcuInfo.PartNumber.Length > 4 && _ecuInfo.PartNumber.Substring(0, 4) == "FFFF") {
							Status1 = "ECU is in recovery mode";
							CanReadFlash = false;
						}
					}
					break;
			}
		}

		public void ReadFlash() {
			ProgressValue = 0;
			Status1 = "";
			Status2 = "";
			SetStatusColor(Colors.White);

			if(Flash.CommInProcess)
				return;

			var saveFileDialog = new SaveFileDialog {
				Filter = "Original File (*.org)|*.org|Binary File (*.bin)|*.bin;",
				FileName = EcuInfo.Vin,
				Title = "Save binary file"
			};

			// ShowDialog returns a nullable bool, so only an explicit false stops here.
			if(saveFileDialog.ShowDialog() == false)
				return;
			
			// The watcher starts first because it resets Flash.ProcessComplete to false; started
			// later, it could see a true left from the previous run and stop at once.
			StartWatcherTask();
			ReadTask(saveFileDialog.FileName);
		}

		public void WriteFlash() {
			ProgressValue = 0;
			Status1 = "";
			Status2 = "";
			SetStatusColor(Colors.White);

			if(Flash.CommInProcess)
				return;

			if(EcuInfo == null) {
				MessageBox.Show("You must first ID the ECU");
				return;
			}

			var openFileDialog = new OpenFileDialog {
				Filter = "Biaary files (*.bin, *.mod, *.org, *.map)|*.bin;*.mod;*.org;*.map",
				Title = "select binary file",
			};

			openFileDialog.ShowDialog();

			// An empty FileName is how a cancelled dialog shows up here, since the result of
			// ShowDialog is not checked.
			if(openFileDialog.FileName == "")
				return;

			var confirmWriteViewModel = new ConfirmWriteViewModel(this, _flash, openFileDialog.FileName);
			_windowManager.ShowDialog(confirmWriteViewModel);

			// The dialog is modal, so by this line the user's choice is in the static
			// Flash.WriteType; None aborts the write.
			if(Flash.WriteType == FlashWriteType.None)
				return;

			StartWatcherTask();
			WriteTask(openFileDialog.FileName);
		}

		/// <summary>
		/// Only the first dropped file is used. A drop without files falls back to a file dialog.
		/// </summary>
		public void WriteFlashDrop(DragEventArgs e) {
			ProgressValue = 0;
			Status1 = "";
			Status2 = "";

			if(Flash.CommInProcess)
				return;

			if(EcuInfo == null) {
				MessageBox.Show("You must first ID the ECU");
				return;
			}

			var files = (string[])e.Data.GetData(DataFormats.FileDrop);

			if(files == null || files.Length < 1) {
				var openFileDialog = new OpenFileDialog {
					Filter = "Biaary files (*.bin, *.mod, *.org, *.map)|*.bin;*.mod;*.org;*.map"
				};

				openFileDialog.ShowDialog();

				if(openFileDialog.FileName.Length == 0)
					return;

				// Wrapping the chosen path lets both branches share files[0] below.
				files = new [] {openFileDialog.FileName};
			}

			var confirmWriteViewModel = new ConfirmWriteViewModel(this, _flash, files[0]);
			_windowManager.ShowDialog(confirmWriteViewModel);

			if(Flash.WriteType == FlashWriteType.None)
				return;

			StartWatcherTask();
			WriteTask(files[0]);
		}
		
		public void ValidateFile() {
			ProgressValue = 0;
			Status1 = "";
			Status2 = "";
			SetStatusColor(Colors.White);
			// Builds a Flash on demand so a file can be checked without identifying an ECU first;
			// _ecuInfo may still be null here.
			if(_flash == null) {
				_vehicleConnector = new DCAN();
				_flash = new Flash(_vehicleConnector, _ecuInfo);
			}
			var openFileDialog = new OpenFileDialog {
				Filter = "Biaary files (*.bin, *.mod, *.org)|*.bin;*.mod;*.org;",
				Title = "Save binary file"
			};

			openFileDialog.ShowDialog();

			if(openFileDialog.FileName == "")
				return;

			Status2 = _flash.ValidateFile(openFileDialog.FileName) ? "File is valid" : "File is invalid";

			// Replaces the shown ECU info with what is read from the file, so the display no
			// longer reflects the identified module.
			EcuInfo = _flash.GetSoftwareCodeFromFile(openFileDialog.FileName);
		}

		void ReadTask(string readFile) {
			_cancellationTokenSource = new CancellationTokenSource();
			var token = _cancellationTokenSource.Token;

			var progressReporter = new ProgressReporter();

			// The read runs off the UI thread; once it ends, the continuation registered with the
			// ProgressReporter fills the bar.
			var t = Task.Factory.StartNew(() => {
				_flash.ReadFlash(readFile);
			}, token);

			progressReporter.RegisterContinuation(t, () => {
				ProgressValue = ProgressMax;
			});
		}
		
		void WriteTask(string writeFile) {
			_cancellationTokenSource = new CancellationTokenSource();
			var token = _cancellationTokenSource.Token;

			var progressReporter = new ProgressReporter();
			// Captured by both lambdas: the task sets it and the continuation reads it after the
			// task has ended. Starting false means anything short of a true return from WriteFlash
			// is reported as a failure.
			var goodWrite = false;

			var t = Task.Factory.StartNew(() => {
				goodWrite = _flash.WriteFlash(writeFile);
			}, token);

			progressReporter.RegisterContinuation(t, () => {
				if(!goodWrite) {
					SetStatusColor(Colors.Red);
					Status1 = "Failed to write ECU";
				}

				// Shows the ECU info the Flash instance holds after the write.
				EcuInfo = _flash.ECUInfo;
				ProgressValue = ProgressMax;
			});
		}

		void StartWatcherTask() {
			ProgressValue = 0;
			Status2 = "";
			_cancellationTokenSource = new CancellationTokenSource();
			var token = _cancellationTokenSource.Token;

			var progressReporter = new ProgressReporter();
			Flash.ProcessComplete = false;
			var processComplete = false;

			// The loop exits only through processComplete, which is set inside the reported
			// callback, either from Flash.ProcessComplete or on a critical error.
			var t = Task.Factory.StartNew(() => {
				do {
					progressReporter.ReportProgress(() => {
						ProgressValue = Flash.ProgressValue;
						processComplete = Flash.ProcessComplete;
						ProgressMax = Flash.ProgressMax;
						Status1 = Flash.TopStatus;
						
						// Only the latest progress message is shown.
						if(Flash.ProgressMessages.Count > 0) 
							Status2 = Flash.ProgressMessages.Last();
						
						// A critical error ends the watcher loop without waiting for
						// Flash.ProcessComplete and shows the newest error message.
						if(Flash.CriticalError) {
							SetStatusColor(Colors.Red);
							processComplete = true;
							Status2 = Flash.ErrorMessages.Last();
						}
					});
				} while (processComplete == false);
			}, token);

			// Fills the bar using the ProgressMax last copied from Flash.
			progressReporter.RegisterContinuation(t, () => { 
				ProgressValue = ProgressMax;
			});
		}

		void SetStatusColor(Color color) {
			StatusColor = new SolidColorBrush(color);
		}
		
		public double ProgressValue {
			get { return _progressValue; }
			set {
				_progressValue = value;
				NotifyOfPropertyChange(()=>ProgressValue);
			}
		}

		public string Status1 {
			get { return _status1; }
			set { 
				_status1 = value;
				NotifyOfPropertyChange(()=>Status1);
			}

		}

		public string Status2 {
			get { return _status2; }
			set { 
				_status2 = value;
				NotifyOfPropertyChange(()=>Status2);
			}
		}

		public ECUInfo EcuInfo {
			get { return _ecuInfo; }
			set { 
				_ecuInfo = value;
				NotifyOfPropertyChange(()=>EcuInfo);
			}
		}

		/// <summary>
		/// Guard for ReadFlash by Caliburn.Micro naming; set by IdEcu.
		/// </summary>
		public bool CanReadFlash {
			get { return _canReadFlash; }
			set { 
				_canReadFlash = value;
				NotifyOfPropertyChange(()=>CanReadFlash);
			}
		}

		/// <summary>
		/// Guard for WriteFlash, enabled by IdEcu once a module is found.
		/// </summary>
		public bool CanWriteFlash {
			get { return _canWriteFlash; }
			set { 
				_canWriteFlash = value;
				NotifyOfPropertyChange(()=>CanWriteFlash);
			}
		}

		public bool CanWriteMap {
			get { return _canWriteMap; }
			set { 
				_canWriteMap = value;
				NotifyOfPropertyChange(()=>CanWriteMap);
			}
		}

		public Brush StatusColor {
			get { return _statusColor; }
			set { 
				_statusColor = value;
				NotifyOfPropertyChange(()=>StatusColor);
			}
		}

		/// <summary>
		/// Always true, so Caliburn.Micro keeps IdEcu enabled even during a transfer; IdEcu itself
		/// returns early then.
		/// </summary>
		public bool CanIdEcu {
			get { return true; }
		}
		
		public int ProgressMax {
			get { return _progressMax; }
			set { 
				_progressMax = value;
				NotifyOfPropertyChange(()=>ProgressMax);
			}
		}

		public string Title {
			get { return _title; }
			set { 
				_title = value;
				NotifyOfPropertyChange(()=>Title);
			}
		}

		public bool ForceWriteComplete {
			get { return _forceWriteComplete; }
			set { _forceWriteComplete = value; }
		}
	}
}
