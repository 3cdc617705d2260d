/*
 * Makes sure the process runs with administrator rights, then sets up NLog file logging. The
 * constructor calls CheckAdmin before ConfigureLogging, so an instance without those rights
 * relaunches itself through the UAC prompt and exits before logging is configured.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using BMWFlash.Properties;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;

namespace BMWFlash {
	public partial class App : Application {

		public App() {
			
			CheckAdmin();
			ConfigureLogging();
		}

		void CheckAdmin() {
			if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
				RunElevated(Forms.Application.ExecutablePath);
				// Exits even when RunElevated returns false, so a process without administrator
				// rights never goes on to open a window.
				Environment.Exit(0);
			}

		}

		static bool RunElevated(string fileName) {
			//Start the new process
			var startInfo = new ProcessStartInfo {
				Verb = "runas",
				FileName = fileName
			};

			try {
				Process.Start(startInfo);
				return true;
			}
			catch(System.ComponentModel.Win32Exception) {
				//The user refused to allow privileges elevation.
				//Do nothing and return directly ...
			}

			return false;
		}

		public void ConfigureLogging() {
			var fileTarget = new FileTarget();
			var nullTarget = new NullTarget();
			fileTarget.Layout = "${qpc} ${logger} ${message}";
			fileTarget.FileName = "logfile.log";
			// Once logfile.log passes LogFileSize bytes it is archived under this name, with
			// {#####} replaced by an archive number, and at most LogMaxFiles archives are kept.
			fileTarget.ArchiveFileName = "log.{#####}.log";
			
			fileTarget.ArchiveAboveSize = Settings.Default.LogFileSize;
			fileTarget.MaxArchiveFiles = Settings.Default.LogMaxFiles;

			fileTarget.ConcurrentWrites = true;
			
			SimpleConfigurator.ConfigureForTargetLogging(fileTarget);

			// With LogComms false, logging ends up on a NullTarget, which discards every message.
			if(Settings.Default.LogComms) 
				SimpleConfigurator.ConfigureForTargetLogging(fileTarget); 
			else
				SimpleConfigurator.ConfigureForTargetLogging(nullTarget);
		}
	}
}
