/*
 * Holds editable copies of three application settings (UI culture, whether the new-or-open project
 * dialog appears at startup, and log level) for an options page. The constructor loads them from
 * the settings through Refresh. Each setter that really changes a value calls the supplied
 * callback and raises property-changed. HasChanges compares the copies with the stored settings.
 * Commit writes back only the values that differ and logs each one. OpenCommand opens the log
 * file's folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SmartIntego
{
	public sealed class GeneralOptionsViewModel : ViewModelBase
	{
		private readonly Action<GeneralOptionsViewModel> _changed;
		private int _cultureIndex;
		private bool _newOrOpenProjectDialogAtStartup;
		private int _logLevel;
		private DelegateCommand _openCommand;

		public GeneralOptionsViewModel(Action<GeneralOptionsViewModel> changed)
		{
			if (changed == null)
			{
				throw new ArgumentNullException(nameof(changed));
			}
			_changed = changed;
			// Refresh goes through the public setters, so the callback can already fire during
			// construction, e.g. when the stored culture is "de" and the index moves from 0 to 1.
			Refresh();
		}

		public int CultureIndex
		{
			get => _cultureIndex;
			set
			{
				if (_cultureIndex != value)
				{
					_cultureIndex = value;
					OnChanged();
					OnPropertyChanged(nameof(CultureIndex));
				}
			}
		}

		public bool NewOrOpenProjectDialogAtStartup
		{
			get => _newOrOpenProjectDialogAtStartup;
			set
			{
				if (_newOrOpenProjectDialogAtStartup != value)
				{
					_newOrOpenProjectDialogAtStartup = value;
					OnChanged();
					OnPropertyChanged(nameof(NewOrOpenProjectDialogAtStartup));
				}
			}
		}

		public int LogLevel
		{
			get => _logLevel;
			set
			{
				if (_logLevel != value)
				{
					_logLevel = value;
					OnChanged();
					OnPropertyChanged(nameof(LogLevel));
				}
			}
		}

		/// <summary>
		/// Created on first access and reused afterwards.
		/// </summary>
		public DelegateCommand OpenCommand => _openCommand ?? (_openCommand = new DelegateCommand(OnOpenCommandExecuted));

		private void OnChanged()
		{
			if (_changed != null)
			{
				_changed(this);
			}
		}

		private void Refresh()
		{
			CultureIndex = CurrentCultureIndex;
			NewOrOpenProjectDialogAtStartup = Properties.Settings.Default.NewOrOpenProjectDialogAtStartup;
			LogLevel = Properties.Settings.Default.LogLevel;
		}

		private void OnOpenCommandExecuted(object parameter)
		{
			try
			{
				// Opens the directory that contains the current log file, not the file itself.
				Process.Start(Path.GetDirectoryName(Logger.Log.FileName));
			}
			catch (Exception e)
			{
				string message = Utilities.FormatErrorMessage(e);
				Logger.Log.Write(Verbosity.Error, message);
				var dialog = new DialogWindowModel();
				var messageViewModel = new MessageViewModel(dialog);
				messageViewModel.MessageType = MessageType.Error;
				messageViewModel.Message = message;
				dialog.Show();
				// Written after Show returns.
				Logger.Log.Write(Verbosity.Info, "Close error window");
			}
		}

		/// <summary>
		/// Maps between the stored culture string and a list index: "de" is 1 and any other value
		/// is 0. The setter stores "en" for every index except 1, e.g. 5 becomes "en", then
		/// reapplies the culture to the current thread.
		/// </summary>
		private int CurrentCultureIndex
		{
			get
			{
				switch (Properties.Settings.Default.Culture)
				{
					case "de":
						return 1;
					default:
						return 0;
				}
			}
			set
			{
				switch (value)
				{
					case 1:
						Properties.Settings.Default.Culture = "de";
						break;
					default:
						Properties.Settings.Default.Culture = "en";
						break;
				}
				App.ApplyCurrentCultureForThread();
			}
		}

		internal bool HasChanges()
		{
			// Culture is compared through the normalised index, so a stored "fr" with CultureIndex
			// 0 does not count as a change.
			return CurrentCultureIndex != CultureIndex
				|| Properties.Settings.Default.NewOrOpenProjectDialogAtStartup != NewOrOpenProjectDialogAtStartup
				|| Properties.Settings.Default.LogLevel != _logLevel;
		}

		internal bool CanCommit()
		{
			return HasChanges();
		}

		/// <summary>
		/// Returns true if at least one setting was written and null otherwise, never false.
		/// </summary>
		internal bool? Commit()
		{
			bool? result = null;

			// culture
			var culture = CurrentCultureIndex;
			if (culture != CultureIndex)
			{
				Logger.Log.Write(Verbosity.Info, "Changed Culture from {0} to {1}", culture, CultureIndex);
				CurrentCultureIndex = CultureIndex;
				result = true;
			}

			// CreateOrOpenProjectAtStartup
			var newOrOpenProjectDialogAtStartup = NewOrOpenProjectDialogAtStartup;
			if (Properties.Settings.Default.NewOrOpenProjectDialogAtStartup != newOrOpenProjectDialogAtStartup)
			{
				Logger.Log.Write(Verbosity.Info, "Changed CreateOrOpenProjectAtStartup from {0} to {1}", Properties.Settings.Default.NewOrOpenProjectDialogAtStartup, newOrOpenProjectDialogAtStartup);
				Properties.Settings.Default.NewOrOpenProjectDialogAtStartup = newOrOpenProjectDialogAtStartup;
				result = true;
			}

			// log level
			var logLevel = LogLevel;
			if (Properties.Settings.Default.LogLevel != logLevel)
			{
				// The old value in this message comes from the logger's current verbosity, not
				// from the stored setting.
				Logger.Log.Write(Verbosity.Info, "Changed Verbosity from {0} to {1}", Logger.Log.Verbosity, logLevel);
				// The integer is cast directly to Verbosity without a range check.
				Logger.Log.Verbosity = (Verbosity)logLevel;
				Properties.Settings.Default.LogLevel = logLevel;
				result = true;
			}

			return result;
		}
	}
}
