/*
 * Backs the modal dialog shown before an ECU write. The constructor checks PC mains power, ECU
 * voltage, file validity and the recommended write type at once, showing a warning for each
 * problem. An invalid file or a None write type counts as fatal and disables the normal write.
 * Each write button stores its choice in the static Flash.WriteType and closes the dialog, and
 * MainViewModel reads that value once the dialog returns.
 */
using System.Windows;
using Caliburn.Micro;
using FlashModel;

namespace BMWFlash {
	public class ConfirmWriteViewModel : Screen {
		private MainViewModel _parent;
		private Flash _flash;

		private string _fileName;
		private int _warningCount;
		private int _fatalWarningCount;

		private string _plannedWriteType;

		private Visibility _warningBatteryCharger;
		private Visibility _warningPCBattery;
		private Visibility _warningModFile;
		private Visibility _warningInvalidFile;
		
		private string _writeType;
		private FlashObjects.FlashWriteType _flashWriteType = FlashObjects.FlashWriteType.None;

		public ConfirmWriteViewModel(MainViewModel parent, Flash flash, string fileName) {
			_parent = parent;
			_flash = flash;
			_fileName = fileName;
			ValidateWarnings();
		}

		private void ValidateWarnings() {
			if(_flash.CheckForACPower())
				WarningPcBattery = Visibility.Collapsed;
			else {
				WarningPcBattery = Visibility.Visible;
				_warningCount++;
			}
			
			// Only a voltage above 12.0 hides the warning; a reading of exactly 12.0 still shows
			// it.
			if(_flash.GetECUVoltage() > 12.0)
				WarningBatteryCharger = Visibility.Collapsed;
			else {
				WarningBatteryCharger = Visibility.Visible;
				_warningCount++;
			}

			if(_flash.ValidateFile(_fileName))
				WarningInvalidFile = Visibility.Collapsed;
			else {
				WarningInvalidFile = Visibility.Visible;
				_warningCount++;
				_fatalWarningCount++;
			}

			_flashWriteType = _flash.GetRecomendedWriteType(_fileName);

			switch(_flashWriteType) {
				case FlashObjects.FlashWriteType.Complete:
					PlannedWriteType = "Complete write";
					break;
				case FlashObjects.FlashWriteType.Map:
					PlannedWriteType = "Map only";
					break;
				case FlashObjects.FlashWriteType.None:
					_fatalWarningCount++;
					PlannedWriteType = "Invalid file do not write";
					break;
				case FlashObjects.FlashWriteType.ForceComplete:
					// This should never hit but i included for completeness
					break;
				case FlashObjects.FlashWriteType.ForceMap:
					// This should never hit but i included for completeness
					break;
			}
		}

		/// <summary>
		/// Leaves Flash.WriteType unchanged, so the caller sees whatever value it held before the
		/// dialog opened.
		/// </summary>
		public void Cancel() {
			TryClose();
		}

		/// <summary>
		/// By Caliburn.Micro's naming convention this guards WriteECU; the fatal count is only set
		/// in the constructor, so the answer does not change while the dialog is open.
		/// </summary>
		public bool CanWriteECU() {
			if(_fatalWarningCount > 0)
				return false;

			return true;
		}

		public void WriteECU() {
			Flash.WriteType = _flashWriteType;
			TryClose();
		}
		
		/// <summary>
		/// No guard is defined for the force methods, so they stay available even when fatal
		/// warnings disable WriteECU.
		/// </summary>
		public void ForceWriteFull() {
			Flash.WriteType = FlashObjects.FlashWriteType.ForceComplete;
			TryClose();
		}
		
		public void ForceWriteMap() {
			Flash.WriteType = FlashObjects.FlashWriteType.ForceMap;
			TryClose();
		}
		
		public Visibility WarningBatteryCharger {
			get { return _warningBatteryCharger; }
			set { 
				_warningBatteryCharger = value;
				NotifyOfPropertyChange(() => WarningBatteryCharger);
			}
		}

		public Visibility WarningPcBattery {
			get { return _warningPCBattery; }
			set { 
				_warningPCBattery = value;
				NotifyOfPropertyChange(() => WarningPcBattery);
			}
		}

		public Visibility WarningModFile {
			get { return _warningModFile; }
			set { 
				_warningModFile = value;
				NotifyOfPropertyChange(() => WarningModFile);
			}
		}
		
		public string Title {
			get { return "Confirm Write"; }
		}

		public string WriteType {
			get { return _writeType; }
			set { _writeType = value; }
		}

		public Visibility WarningInvalidFile {
			get { return _warningInvalidFile; }
			set { 
				_warningInvalidFile = value;
				NotifyOfPropertyChange(() => WarningInvalidFile);
			}
		}

		public string PlannedWriteType {
			get { return _plannedWriteType; }
			set { 
				_plannedWriteType = value;
				NotifyOfPropertyChange(() => PlannedWriteType);
			}
		}
	}
}
