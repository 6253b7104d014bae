/*
 * Edits a project's options (project, system, second system and authorization passwords, Sid,
 * SidExt, NetId and two export flags) on local copies, and writes them back to the project only
 * when Commit runs. Refresh fills the copies through the property setters when the model is built.
 * After that, every edit runs per-field validation: OnSetPwd for the password fields and OnSetSid,
 * OnSetSidExt and OnSetNetId for the numbers, with results placed in the inherited Errors
 * dictionary. Each edit then notifies the owner through the changed callback. The owner is
 * expected to ask HasChanges or CanCommit before calling Commit, which confirms each password
 * change with the user and copies the values into Project.Content. Changes to the first system
 * password, Sid, SidExt or NetId also reset the program state of the main window's locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Windows;

namespace SmartIntego
{
	/// <summary>
	/// The class holds no reference to the project's values except through _project. Every
	/// "changed" and "valid" check compares the local fields with _project.Content or with the
	/// error strings computed in OnSetPwd, so those checks are only current after the setters have
	/// run.
	/// </summary>
	public sealed class ProjectOptionsViewModel : ViewModelBase
	{
		private readonly MainWindowModel _mainWindow;
		private readonly Project _project;
		/// <summary>
		/// The callback the constructor requires. OnChanged invokes it after nearly every edit so
		/// the owner can re-query HasChanges or CanCommit.
		/// </summary>
		private readonly Action<ProjectOptionsViewModel> _changed;

		/// <summary>
		/// Only stored. OnSetSelectedWorkflow, which the setter calls, has an empty body.
		/// </summary>
		private int _selectedWorkflow;

		private bool _canEdit;
		private bool _canEditLS;
		private string _workingDirectory;

		/// <summary>
		/// The old project password the user types for verification. OnSetOldProjectPwd compares it
		/// as plain text with _project.Pwd.
		/// </summary>
		private SecureString _oldProjectPwd;
		private bool _isOldProjectPwdOk;
		private SecureString _projectPwd;
		private SecureString _projectPwdConfirm;

		/// <summary>
		/// The old system password. It is checked by hashing it with DeviceService.CreateKey and
		/// comparing the bytes with Content.Spwd.
		/// </summary>
		private SecureString _oldSysPwd;
		private bool _isOldSysPwdOk;
		private SecureString _sysPwd;
		private SecureString _sysPwdConfirm;
		private int _sid;
		private int _sidExt;
		private int _netId;

		/// <summary>
		/// The old authorization password. It is checked against Content.Apwd with
		/// Encryptor.CreateKey(..., 16).
		/// </summary>
		private SecureString _oldAuthPwd;
		/// <summary>
		/// True when the project already stores an authorization key. Refresh sets it, and
		/// IsAuthPwdToReset uses it to tell "clear the password" apart from "nothing typed".
		/// </summary>
		private bool _isOldAuthPwdNotEmpty;
		private bool _isOldAuthPwdOk;
		private SecureString _authPwd;
		private SecureString _authPwdConfirm;

		private DelegateCommand _dumpCommand;
		private DelegateCommand _openCommand;
		private bool _autoDaiExport;
		/// <summary>
		/// The six message slots are filled by OnSetPwd. Slots 1/2 cover the project password
		/// (length or same-as-system / mismatch), slots 3/4 the system password, and slots 5/6 the
		/// authorization password.
		/// </summary>
		private string _pwdError1;
		private string _pwdError2;
		private string _pwdError3;
		private string _pwdError4;
		private string _pwdError5;
		private string _pwdError6;

		/// <summary>
		/// The second system-password group mirrors the first. It uses CreateKey2 and Spwd2, and
		/// its errors land in PwdError23 and PwdError24.
		/// </summary>
		private bool _isOldSysPwdNotEmpty2;
		private bool _isOldSysPwdOk2;
		private SecureString _oldSysPwd2;
		private SecureString _sysPwd2;
		private SecureString _sysPwdConfirm2;
		private int _sid2;
		private int _sidExt2;
		private string _pwdError23;
		private string _pwdError24;
		private DelegateCommand _resetKeysCommand2;
		private bool _autoImportExport2;

		/// <summary>
		/// Only changed is checked for null. A null project is tolerated: Refresh then does nothing
		/// and every IsXxxChanged check returns false. mainWindow is dereferenced later by the key
		/// commands and by CommitLocksProgramDemandState.
		/// </summary>
		public ProjectOptionsViewModel(MainWindowModel mainWindow, Project project, Action<ProjectOptionsViewModel> changed)
		{
			if (changed == null)
				throw new ArgumentNullException("changed");

			_mainWindow = mainWindow;
			_project = project;
			_changed = changed;

			DeviceService = ServiceProvider.Current.GetService<DeviceService>();
			ProjectService = ServiceProvider.Current.GetService<ProjectService>();

			// Refresh assigns through the public setters, so the changed callback already fires
			// during construction, once for each value that differs from its default.
			Refresh();
		}

		/// <summary>
		/// Unlike the other setters, this one has no equality guard and raises the notification
		/// even when the value is unchanged.
		/// </summary>
		public int SelectedWorkflow
		{
			get { return _selectedWorkflow; }
			set
			{
				_selectedWorkflow = value;
				OnSetSelectedWorkflow(value);
				OnPropertyChanged("SelectedWorkflow");
			}
		}

		public bool CanEdit
		{
			get { return _canEdit; }
			set
			{
				if (_canEdit != value)
				{
					_canEdit = value;
					OnPropertyChanged("CanEdit");
				}
			}
		}

		public bool CanEditLS
		{
			get { return _canEditLS; }
			set
			{
				if (_canEditLS != value)
				{
					_canEditLS = value;
					OnPropertyChanged("CanEditLS");
				}
			}
		}

		public string WorkingDirectory
		{
			get { return _workingDirectory; }
			set
			{
				if (_workingDirectory != value)
				{
					_workingDirectory = value;
					OnPropertyChanged("WorkingDirectory");
				}
			}
		}

		/// <summary>
		/// The guard compares references, not contents. A new SecureString with the same characters
		/// still re-runs the verification.
		/// </summary>
		public SecureString OldProjectPwd
		{
			get { return _oldProjectPwd; }
			set
			{
				if (!ReferenceEquals(_oldProjectPwd, value))
				{
					_oldProjectPwd = value;
					OnSetOldProjectPwd(value);
					OnPropertyChanged("OldProjectPwd");
				}
			}
		}

		public bool IsOldProjectPwdOk
		{
			get { return _isOldProjectPwdOk; }
			set
			{
				if (_isOldProjectPwdOk != value)
				{
					_isOldProjectPwdOk = value;
					OnPropertyChanged("IsOldProjectPwdOk");
				}
			}
		}

		/// <summary>
		/// Any edit to a password or confirm field recomputes every password error in OnSetPwd
		/// before notifying the owner, because errors depend on several fields at once. For
		/// example, the project password is compared with the new system password.
		/// </summary>
		public SecureString ProjectPwd
		{
			get { return _projectPwd; }
			set
			{
				if (!ReferenceEquals(_projectPwd, value))
				{
					_projectPwd = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("ProjectPwd");
				}
			}
		}

		public SecureString ProjectPwdConfirm
		{
			get { return _projectPwdConfirm; }
			set
			{
				if (!ReferenceEquals(_projectPwdConfirm, value))
				{
					_projectPwdConfirm = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("ProjectPwdConfirm");
				}
			}
		}

		public SecureString OldSysPwd
		{
			get { return _oldSysPwd; }
			set
			{
				if (!ReferenceEquals(_oldSysPwd, value))
				{
					_oldSysPwd = value;
					OnSetOldSysPwd(value);
					OnPropertyChanged("OldSysPwd");
				}
			}
		}

		public bool IsOldSysPwdOk
		{
			get { return _isOldSysPwdOk; }
			set
			{
				if (_isOldSysPwdOk != value)
				{
					_isOldSysPwdOk = value;
					OnPropertyChanged("IsOldSysPwdOk");
				}
			}
		}

		public SecureString SysPwd
		{
			get { return _sysPwd; }
			set
			{
				if (!ReferenceEquals(_sysPwd, value))
				{
					_sysPwd = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("SysPwd");
				}
			}
		}

		public SecureString SysPwdConfirm
		{
			get { return _sysPwdConfirm; }
			set
			{
				if (!ReferenceEquals(_sysPwdConfirm, value))
				{
					_sysPwdConfirm = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("SysPwdConfirm");
				}
			}
		}

		public int Sid
		{
			get { return _sid; }
			set
			{
				if (_sid != value)
				{
					_sid = value;
					OnSetSid(value);
					OnPropertyChanged("Sid");
				}
			}
		}

		public int SidExt
		{
			get { return _sidExt; }
			set
			{
				if (_sidExt != value)
				{
					_sidExt = value;
					OnSetSidExt(value);
					OnPropertyChanged("SidExt");
				}
			}
		}

		public int NetId
		{
			get { return _netId; }
			set
			{
				if (_netId != value)
				{
					_netId = value;
					OnSetNetId(value);
					OnPropertyChanged("NetId");
				}
			}
		}

		/// <summary>
		/// Changing the old authorization password also re-runs OnSetPwd, so the validity checks
		/// that read IsOldAuthPwdOk see fresh error state.
		/// </summary>
		public SecureString OldAuthPwd
		{
			get { return _oldAuthPwd; }
			set
			{
				if (!ReferenceEquals(_oldAuthPwd, value))
				{
					_oldAuthPwd = value;
					OnSetOldAuthPwd(value);
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("OldAuthPwd");
				}
			}
		}

		public bool IsOldAuthPwdNotEmpty
		{
			get { return _isOldAuthPwdNotEmpty; }
			set
			{
				if (_isOldAuthPwdNotEmpty != value)
				{
					_isOldAuthPwdNotEmpty = value;
					OnPropertyChanged("IsOldAuthPwdNotEmpty");
				}
			}
		}

		public bool IsOldAuthPwdOk
		{
			get { return _isOldAuthPwdOk; }
			set
			{
				if (_isOldAuthPwdOk != value)
				{
					_isOldAuthPwdOk = value;
					OnPropertyChanged("IsOldAuthPwdOk");
				}
			}
		}

		public SecureString AuthPwd
		{
			get { return _authPwd; }
			set
			{
				if (!ReferenceEquals(_authPwd, value))
				{
					_authPwd = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("AuthPwd");
				}
			}
		}

		public SecureString AuthPwdConfirm
		{
			get { return _authPwdConfirm; }
			set
			{
				if (!ReferenceEquals(_authPwdConfirm, value))
				{
					_authPwdConfirm = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("AuthPwdConfirm");
				}
			}
		}

		/// <summary>
		/// Created lazily on first access and reused afterwards, so bindings always get the same
		/// instance.
		/// </summary>
		public DelegateCommand DumpCommand
		{
			get
			{
				if (_dumpCommand == null)
					_dumpCommand = new DelegateCommand(OnDumpCommandExecuted, OnDumpCommandCanExecute);

				return _dumpCommand;
			}
		}

		public DelegateCommand OpenCommand
		{
			get
			{
				if (_openCommand == null)
					_openCommand = new DelegateCommand(OnOpenCommandExecuted, OnOpenCommandCanExecute);

				return _openCommand;
			}
		}

		public bool AutoDaiExport
		{
			get { return _autoDaiExport; }
			set
			{
				if (_autoDaiExport != value)
				{
					_autoDaiExport = value;
					OnChanged();
					OnPropertyChanged("AutoDaiExport");
				}
			}
		}

		/// <summary>
		/// Forwards the main window's import command, so _mainWindow and its View must be set when
		/// the binding reads this property.
		/// </summary>
		public DelegateCommand LoadKeyCommand
		{
			get { return _mainWindow.View.ImportCommand; }
		}

		public DelegateCommand SaveKeyCommand
		{
			get { return _mainWindow.View.ExportCommand; }
		}

		internal DeviceService DeviceService
		{
			get;
			private set;
		}

		internal ProjectService ProjectService
		{
			get;
			private set;
		}

		private void OnSetSelectedWorkflow(int value)
		{
		}

		/// <summary>
		/// _changed is never null here because the constructor rejects null. The check only guards
		/// the call.
		/// </summary>
		private void OnChanged()
		{
			if (_changed != null)
				_changed(this);
		}

		/// <summary>
		/// Loads editable values from the project. CanEditLS is false for project templates, which
		/// also disables ResetKeysCommand2.
		/// </summary>
		private void Refresh()
		{
			if (_project != null)
			{
				CanEdit = true;
				CanEditLS = !_project.IsProjectTemplate;
				WorkingDirectory = _project.TempDirectory;
				Sid = _project.Content.Sid;
				SidExt = _project.Content.SidExt;
				NetId = _project.Content.NetId;
				IsOldAuthPwdNotEmpty = (_project.Content.Apwd != null && _project.Content.Apwd.Length > 0);
				// With no stored authorization key there is nothing to verify, so the old password
				// counts as already confirmed. The second system password follows the same rule.
				IsOldAuthPwdOk = !IsOldAuthPwdNotEmpty;
				Sid2 = _project.Content.Sid2;
				SidExt2 = _project.Content.SidExt2;
				IsOldSysPwdNotEmpty2 = (_project.Content.Spwd2 != null && _project.Content.Spwd2.Length > 0);
				IsOldSysPwdOk2 = !IsOldSysPwdNotEmpty2;
				AutoImportExport2 = _project.Content.IsAutoImportExport2;
				AutoDaiExport = _project.Content.IsAutoDaiExport;
			}
		}

		/// <summary>
		/// The check is true only when a non-empty old password equals the project password as
		/// plain text. An empty or null entry yields false.
		/// </summary>
		private void OnSetOldProjectPwd(SecureString value)
		{
			IsOldProjectPwdOk = _project != null && _oldProjectPwd != null && _oldProjectPwd.Length > 0
				&& string.Equals(Utilities.ConvertToString(_oldProjectPwd), Utilities.ConvertToString(_project.Pwd));
		}

		/// <summary>
		/// Verification works on hashes: the typed text goes through DeviceService.CreateKey and is
		/// compared byte by byte with the stored Spwd.
		/// </summary>
		private void OnSetOldSysPwd(SecureString value)
		{
			IsOldSysPwdOk = _project != null && _oldSysPwd != null && _oldSysPwd.Length > 0
				&& DeviceService.CreateKey(Utilities.ConvertToString(_oldSysPwd)).SequenceEqual(_project.Content.Spwd);
		}

		private void OnSetOldAuthPwd(SecureString value)
		{
			// The key length 16 must match the one Commit uses when it stores a new Apwd, or
			// verification of a saved password would fail.
			IsOldAuthPwdOk = _project != null && _oldAuthPwd != null && _oldAuthPwd.Length > 0
				&& Encryptor.CreateKey(Utilities.ConvertToString(_oldAuthPwd), 16).SequenceEqual(_project.Content.Apwd);
		}

		/// <summary>
		/// A value outside SidMin..SidMax puts a message under the key "Sid". An in-range value
		/// stores null, which clears any earlier error.
		/// </summary>
		private void OnSetSid(int value)
		{
			Errors["Sid"] = value < ProjectContent.SidMin || value > ProjectContent.SidMax
				? string.Format(Properties.Resources.ValueMustBeBetween, ProjectContent.SidMin, ProjectContent.SidMax)
				: null;

			OnChanged();
		}


		private void OnSetSidExt(int value)
		{
			Errors["SidExt"] = value < ProjectContent.SidExtMin || value > ProjectContent.SidExtMax
				? string.Format(Properties.Resources.ValueMustBeBetween, ProjectContent.SidExtMin, ProjectContent.SidExtMax)
				: null;

			OnChanged();
		}

		private void OnSetNetId(int value)
		{
			// NetId uses the hex variant of the range message. The range check itself works on the
			// integer value.
			Errors["NetId"] = value < ProjectContent.NetMin || value > ProjectContent.NetMax
				? string.Format(Properties.Resources.HexValueMustBeBetween, ProjectContent.NetMin, ProjectContent.NetMax)
				: null;

			OnChanged();
		}

		/// <summary>
		/// A password counts as changed as soon as either the new or the confirm field is
		/// non-empty, even if the other is still empty.
		/// </summary>
		private bool IsProjectPwdChanged()
		{
			return (_projectPwd != null && _projectPwd.Length > 0)
				|| (_projectPwdConfirm != null && _projectPwdConfirm.Length > 0);
		}

		/// <summary>
		/// Validity requires both fields to be at least 8 characters (Length &gt; 7) and the two
		/// error slots that OnSetPwd last computed to be empty. Those slots cover mismatch, length,
		/// and matching the system password.
		/// </summary>
		private bool IsProjectPwdValid()
		{
			return IsProjectPwdChanged()
				&& _projectPwd != null && _projectPwdConfirm != null
				&& _projectPwd.Length > 7 && _projectPwdConfirm.Length > 7
				&& PwdError1 == null
				&& PwdError2 == null;
		}

		private bool IsSysPwdChanged()
		{
			return (_sysPwd != null && _sysPwd.Length > 0)
				|| (_sysPwdConfirm != null && _sysPwdConfirm.Length > 0);
		}

		private bool IsSysPwdValid()
		{
			return IsSysPwdChanged()
				&& _sysPwd != null && _sysPwdConfirm != null
				&& _sysPwd.Length > 7 && _sysPwdConfirm.Length > 7
				&& PwdError3 == null
				&& PwdError4 == null;
		}

		/// <summary>
		/// Compares the new project and system passwords as plain text. CanCommit uses it only when
		/// both were changed.
		/// </summary>
		private bool AreProjectAndSysEqual()
		{
			return _projectPwd != null && _sysPwd != null
				&& string.Equals(Utilities.ConvertToString(_projectPwd), Utilities.ConvertToString(_sysPwd));
		}

		/// <summary>
		/// Catches a new project password that equals the system password already stored. It works
		/// by hashing the project password the same way system passwords are stored, even when no
		/// new system password was typed.
		/// </summary>
		private bool AreProjectAndSysHashEqual()
		{
			return _project != null && _projectPwd != null && _projectPwd.Length > 0
				&& DeviceService.CreateKey(Utilities.ConvertToString(_projectPwd)).SequenceEqual(_project.Content.Spwd);
		}

		/// <summary>
		/// Same test against the second stored system key. It is skipped when Spwd2 is null, so a
		/// project without a second key never matches.
		/// </summary>
		private bool AreProjectAndSysHashEqual2()
		{
			return _project != null && _projectPwd != null && _projectPwd.Length > 0
				   && _project.Content.Spwd2 != null
				&& DeviceService.CreateKey2(Utilities.ConvertToString(_projectPwd)).SequenceEqual(_project.Content.Spwd2);
		}

		/// <summary>
		/// Compares the edited Sid with the saved one. With no project it reports "unchanged".
		/// </summary>
		private bool IsSidChanged()
		{
			return _project != null && _project.Content.Sid != _sid;
		}

		private bool IsSidValid()
		{
			return _sid >= ProjectContent.SidMin && _sid <= ProjectContent.SidMax;
		}

		private bool IsSidExtChanged()
		{
			return _project != null && _project.Content.SidExt != _sidExt;
		}

		private bool IsSidExtValid()
		{
			return _sidExt >= ProjectContent.SidExtMin && _sidExt <= ProjectContent.SidExtMax;
		}

		private bool IsNetIdChanged()
		{
			return _project != null && _project.Content.NetId != _netId;
		}

		private bool IsNetIdValid()
		{
			return _netId >= ProjectContent.NetMin && _netId <= ProjectContent.NetMax;
		}

		/// <summary>
		/// Means "remove the authorization password": a key is stored, the old password was
		/// verified, and both new fields are empty or null. Example: with Apwd present, a correct
		/// OldAuthPwd and AuthPwd left blank, this returns true and Commit stores null.
		/// </summary>
		private bool IsAuthPwdToReset()
		{
			return IsOldAuthPwdNotEmpty && IsOldAuthPwdOk
				&& (_authPwd == null || (_authPwd != null && _authPwd.Length == 0))
				&& (_authPwdConfirm == null || (_authPwdConfirm != null && _authPwdConfirm.Length == 0));
		}

		/// <summary>
		/// A pending reset counts as a change, even though both new-password fields are empty.
		/// </summary>
		private bool IsAuthPwdChanged()
		{
			return (_authPwd != null && _authPwd.Length > 0)
				|| (_authPwdConfirm != null && _authPwdConfirm.Length > 0)
				|| IsAuthPwdToReset();
		}

		/// <summary>
		/// Valid either as a typed pair (both non-empty, no mismatch, no length error in
		/// PwdError5/6) or as a reset. The minimum length is enforced only through PwdError5, not
		/// by a direct length test as for the other passwords.
		/// </summary>
		private bool IsAuthPwdValid()
		{
			return
				(
					IsAuthPwdChanged()
					&& _authPwd != null && _authPwdConfirm != null
					&& _authPwd.Length > 0 && _authPwdConfirm.Length > 0
					&& PwdError5 == null
					&& PwdError6 == null
				) || IsAuthPwdToReset()
				;
		}

		private bool IsAutoDaiExportChanged()
		{
			return _project != null && _project.Content.IsAutoDaiExport != _autoDaiExport;
		}

		/// <summary>
		/// Reports pending edits without checking whether they are valid. Any non-empty
		/// new-password field counts, and so does an authorization reset.
		/// </summary>
		internal bool HasChanges()
		{
			return IsProjectPwdChanged()
				|| IsSysPwdChanged()
				|| IsAuthPwdChanged()
				|| IsSidChanged()
				|| IsSidExtChanged()
				|| IsNetIdChanged()
				|| IsSysPwdChanged2()
				   || IsSidChanged2()
				   || IsSidExtChanged2()
				   || IsAutoDaiExportChanged()
					|| IsAutoImportExportChanged2();
		}

		/// <summary>
		/// Dumping needs a project and a non-empty working directory. The open command below uses
		/// the same rule.
		/// </summary>
		private bool OnDumpCommandCanExecute(object parameter)
		{
			return _project != null && !string.IsNullOrEmpty(WorkingDirectory);
		}

		private void OnDumpCommandExecuted(object parameter)
		{
			// Any exception from the dump is logged and shown in an error dialog instead of
			// propagating to the command binding.
			try
			{
				if (_project != null)
					ProjectService.CreateDump(_project);
			}
			catch (Exception ex)
			{
				var text = Utilities.FormatErrorMessage(ex);
				Logger.Log.Write(Verbosity.Error, text);

				DialogWindowModel model = new DialogWindowModel();
				MessageViewModel message = new MessageViewModel(model);
				message.MessageType = MessageType.Error;
				message.Message = text;
				model.Show();

				Logger.Log.Write(Verbosity.Info, "Close error window");
			}
		}

		private bool OnOpenCommandCanExecute(object parameter)
		{
			return _project != null && !string.IsNullOrEmpty(WorkingDirectory);
		}

		private void OnOpenCommandExecuted(object parameter)
		{
			try
			{
				// Passes the working directory path straight to Process.Start. Failures such as a
				// missing directory are caught, logged and shown below.
				Process.Start(WorkingDirectory);
			}
			catch (Exception ex)
			{
				var text = Utilities.FormatErrorMessage(ex);
				Logger.Log.Write(Verbosity.Error, text);

				DialogWindowModel model = new DialogWindowModel();
				MessageViewModel message = new MessageViewModel(model);
				message.MessageType = MessageType.Error;
				message.Message = text;
				model.Show();

				Logger.Log.Write(Verbosity.Info, "Close error window");
			}
		}

		/// <summary>
		/// Each error setter mirrors its message into Errors under its own property name, so the
		/// base validation sees it. Assigning null clears the entry.
		/// </summary>
		public string PwdError1
		{
			get { return _pwdError1; }
			set
			{
				if (_pwdError1 != value)
				{
					_pwdError1 = value;
					Errors["PwdError1"] = value;
					OnPropertyChanged("PwdError1");
				}
			}
		}

		public string PwdError2
		{
			get { return _pwdError2; }
			set
			{
				if (_pwdError2 != value)
				{
					_pwdError2 = value;
					Errors["PwdError2"] = value;
					OnPropertyChanged("PwdError2");
				}
			}
		}

		public string PwdError3
		{
			get { return _pwdError3; }
			set
			{
				if (_pwdError3 != value)
				{
					_pwdError3 = value;
					Errors["PwdError3"] = value;
					OnPropertyChanged("PwdError3");
				}
			}
		}

		public string PwdError4
		{
			get { return _pwdError4; }
			set
			{
				if (_pwdError4 != value)
				{
					_pwdError4 = value;
					Errors["PwdError4"] = value;
					OnPropertyChanged("PwdError4");
				}
			}
		}

		public string PwdError5
		{
			get { return _pwdError5; }
			set
			{
				if (_pwdError5 != value)
				{
					_pwdError5 = value;
					Errors["PwdError5"] = value;
					OnPropertyChanged("PwdError5");
				}
			}
		}

		public string PwdError6
		{
			get { return _pwdError6; }
			set
			{
				if (_pwdError6 != value)
				{
					_pwdError6 = value;
					Errors["PwdError6"] = value;
					OnPropertyChanged("PwdError6");
				}
			}
		}

		/// <summary>
		/// Rebuilds all eight password error messages from the current field values. A null
		/// SecureString counts as an empty string, so a field the user never touched raises no
		/// error.
		/// </summary>
		private void OnSetPwd()
		{
			var projectPwd = _projectPwd != null ? Utilities.ConvertToString(_projectPwd) : string.Empty;
			var projectPwdConfirm = _projectPwdConfirm != null ? Utilities.ConvertToString(_projectPwdConfirm) : string.Empty;

			var sysPwd = _sysPwd != null ? Utilities.ConvertToString(_sysPwd) : string.Empty;
			var sysPwdConfirm = _sysPwdConfirm != null ? Utilities.ConvertToString(_sysPwdConfirm) : string.Empty;

			var authPwd = _authPwd != null ? Utilities.ConvertToString(_authPwd) : string.Empty;
			var authPwdConfirm = _authPwdConfirm != null ? Utilities.ConvertToString(_authPwdConfirm) : string.Empty;

			var sysPwd2 = _sysPwd2 != null ? Utilities.ConvertToString(_sysPwd2) : string.Empty;
			var sysPwdConfirm2 = _sysPwdConfirm2 != null ? Utilities.ConvertToString(_sysPwdConfirm2) : string.Empty;


			// A mismatch is reported only when both fields are non-empty. A length error only when
			// both are equal and shorter than 8. Example: "abc"/"abc" gives a length error,
			// "abcdefgh"/"abcdefgX" gives a mismatch, and "abc"/"" gives neither yet.
			var isPwdMismatchError = projectPwd.Length > 0 && projectPwdConfirm.Length > 0 && !string.Equals(projectPwd, projectPwdConfirm);
			var isSysPwdMismatchError = sysPwd.Length > 0 && sysPwdConfirm.Length > 0 && !string.Equals(sysPwd, sysPwdConfirm);
			var isPwdLengthError = projectPwd.Length > 0 && projectPwdConfirm.Length > 0 && string.Equals(projectPwd, projectPwdConfirm) && projectPwd.Length < 8;
			var isSysPwdLengthError = sysPwd.Length > 0 && sysPwdConfirm.Length > 0 && string.Equals(sysPwd, sysPwdConfirm) && sysPwd.Length < 8;
			// The same-as-system test uses only the first field of each pair, so it can fire
			// before either confirm field is filled.
			var isProjectSysPwdSameError = projectPwd.Length > 0 && sysPwd.Length > 0 && string.Equals(projectPwd, sysPwd);
			var isProjectSysHashSameError = AreProjectAndSysHashEqual() || AreProjectAndSysHashEqual2();

			var isSysPwdMismatchError2 = sysPwd2.Length > 0 && sysPwdConfirm2.Length > 0 && !string.Equals(sysPwd2, sysPwdConfirm2);
			var isSysPwdLengthError2 = sysPwd2.Length > 0 && sysPwdConfirm2.Length > 0 && string.Equals(sysPwd2, sysPwdConfirm2) && sysPwd2.Length < 8;
			var isProjectSysPwdSameError2 = projectPwd.Length > 0 && sysPwd2.Length > 0 && string.Equals(projectPwd, sysPwd2);

			var isAuthPwdMismatchError = authPwd.Length > 0 && authPwdConfirm.Length > 0 && !string.Equals(authPwd, authPwdConfirm);
			var isAuthPwdLengthError = authPwd.Length > 0 && authPwdConfirm.Length > 0 && string.Equals(authPwd, authPwdConfirm) && authPwd.Length < 8;

			var mismatchError = Properties.Resources.PasswordDoesNotMatchTheConfirmPassword;
			var invalidLengthError = Properties.Resources.PasswordMustContainAtLeast8Chars;
			var sameAsSystemPwdError = Properties.Resources.ProjectPasswordShouldNotBeTheSameAsSystem;

			// For the project password, the length error takes precedence. Otherwise it is flagged
			// when it equals either new system password or hashes to either stored system key.
			PwdError1 = isPwdLengthError
				? invalidLengthError
				: isProjectSysPwdSameError || isProjectSysPwdSameError2 || isProjectSysHashSameError
					? sameAsSystemPwdError
					: null;
			PwdError2 = isPwdMismatchError ? mismatchError : null;
			// For the system password, only plain-text equality with the new project password is
			// checked here. The stored-hash cases are reported only on PwdError1.
			PwdError3 = isSysPwdLengthError
				? invalidLengthError
				: isProjectSysPwdSameError
					? sameAsSystemPwdError
					: null;
			PwdError4 = isSysPwdMismatchError ? mismatchError : null;
			PwdError5 = isAuthPwdLengthError ? invalidLengthError : null;
			PwdError6 = isAuthPwdMismatchError ? mismatchError : null;



			// The second system password gets the same length-then-same-as-project rule, shown in
			// its own slots.
			PwdError23 = isSysPwdLengthError2
				? invalidLengthError
				: isProjectSysPwdSameError2
					? sameAsSystemPwdError
					: null;

			PwdError24 = isSysPwdMismatchError2 ? mismatchError : null;
		}

		/// <summary>
		/// Returns true only when at least one group changed and no changed group is invalid.
		/// Example: Sid edited to an in-range value with nothing else touched gives true. A project
		/// password typed in only one field counts as changed but invalid, which gives false.
		/// </summary>
		internal bool CanCommit()
		{
			var isProjectPwdChanged = IsProjectPwdChanged();

			if (isProjectPwdChanged && !IsProjectPwdValid())
				return false;

			var isSysPwdChanged = IsSysPwdChanged();

			if (isSysPwdChanged && !IsSysPwdValid())
				return false;

			// Rejects commits where the new project and system passwords are identical as plain
			// text, even when each is valid on its own.
			if (isProjectPwdChanged && isSysPwdChanged && AreProjectAndSysEqual())
				return false;

			var isAuthPwdChanged = IsAuthPwdChanged();

			if (isAuthPwdChanged && !IsAuthPwdValid())
				return false;

			var isSidChanged = IsSidChanged();

			if (isSidChanged && !IsSidValid())
				return false;

			var isSidExtChanged = IsSidExtChanged();

			if (isSidExtChanged && !IsSidExtValid())
				return false;

			var isNetIdChanged = IsNetIdChanged();

			if (isNetIdChanged && !IsNetIdValid())
				return false;

			// The two flags have no validity rule. A changed flag alone is enough for a true
			// result.
			var isAutoDaiExportChanged = IsAutoDaiExportChanged();

			var isSysPwdChanged2 = IsSysPwdChanged2();

			if (isSysPwdChanged2 && !IsSysPwdValid2())
				return false;

			var isSidChanged2 = IsSidChanged2();

			if (isSidChanged2 && !IsSidValid2())
				return false;

			var isSidExtChanged2 = IsSidExtChanged2();

			if (isSidExtChanged2 && !IsSidExtValid2())
				return false;

			var isAutoImportExportChanged2 = IsAutoImportExportChanged2();

			return isProjectPwdChanged
				|| isSysPwdChanged
				|| isAuthPwdChanged
				|| isSidChanged
				|| isSidExtChanged
				|| isNetIdChanged
				|| isSysPwdChanged2
					|| isSidChanged2
				   || isSidExtChanged2
				   || isAutoDaiExportChanged
				   || isAutoImportExportChanged2
				;
		}

		/// <summary>
		/// Applies changes group by group. Each password group first asks for confirmation. The
		/// method returns null when nothing was applied, true when something was, and false when
		/// the user declined a prompt. Groups applied before a declined prompt remain applied.
		/// </summary>
		internal bool? Commit()
		{
			bool? result = null;

			if (IsProjectPwdChanged() && IsProjectPwdValid())
			{
				var answer = new MessageWindowModel
				{
					Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Options),
					Message = string.Format(Properties.Resources.PasswordWillBeChanged, Properties.Resources.Project),
					MessageBoxButton = MessageBoxButton.YesNo,
					MessageBoxImage = MessageBoxImage.Question,
					MessageBoxResult = MessageBoxResult.No
				}.Show();

				// Only an explicit false aborts. A null answer falls through and the change is
				// applied.
				if (answer == false)
					return false;

				Logger.Log.Write(Verbosity.Info, "Changed project pwd");
				// The project password is handed over as a SecureString to SetPwd. The system
				// passwords below are stored as keys derived by DeviceService.
				_project.SetPwd(ProjectPwd);
				result = true;
			}

			var hasLockProgramDemand = false;

			if (IsSysPwdChanged() && IsSysPwdValid())
			{
				var answer = new MessageWindowModel
				{
					Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Options),
					Message = string.Format(Properties.Resources.PasswordWillBeChanged, Properties.Resources.System),
					MessageBoxButton = MessageBoxButton.YesNo,
					MessageBoxImage = MessageBoxImage.Question,
					MessageBoxResult = MessageBoxResult.No
				}.Show();

				if (answer == false)
					return false;

				Logger.Log.Write(Verbosity.Info, "Changed system pwd");
				_project.Content.Spwd = DeviceService.CreateKey(Utilities.ConvertToString(SysPwd));
				// Only the first system password, Sid, SidExt and NetId set this flag. The second
				// system group, the authorization password and the two export flags do not trigger
				// a lock reset.
				hasLockProgramDemand = true;
				result = true;

			}

			if (IsSysPwdChanged2() && IsSysPwdValid2())
			{
				var answer = new MessageWindowModel
				{
					Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Options),
					Message = string.Format(Properties.Resources.PasswordWillBeChanged, Properties.Resources.SystemOffline),
					MessageBoxButton = MessageBoxButton.YesNo,
					MessageBoxImage = MessageBoxImage.Question,
					MessageBoxResult = MessageBoxResult.No
				}.Show();

				if (answer == false)
					return false;

				Logger.Log.Write(Verbosity.Info, "Changed system pwd2");
				_project.Content.Spwd2 = DeviceService.CreateKey2(Utilities.ConvertToString(SysPwd2));
				result = true;
			}

			if (IsAuthPwdChanged() && IsAuthPwdValid())
			{
				var answer = new MessageWindowModel
				{
					Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Options),
					Message = string.Format(Properties.Resources.PasswordWillBeChanged, Properties.Resources.PageAuthorization),
					MessageBoxButton = MessageBoxButton.YesNo,
					MessageBoxImage = MessageBoxImage.Question,
					MessageBoxResult = MessageBoxResult.No
				}.Show();

				if (answer == false)
					return false;

				Logger.Log.Write(Verbosity.Info, "Changed page authorization pwd");
				// A reset stores null. Otherwise the key is derived with length 16, matching the
				// check in OnSetOldAuthPwd.
				_project.Content.Apwd = IsAuthPwdToReset() ? null : Encryptor.CreateKey(Utilities.ConvertToString(AuthPwd), 16);
				result = true;
			}

			if (IsSidChanged())
			{
				Logger.Log.Write(Verbosity.Info, "Changed Sid from {0} to {1}", _project.Content.Sid, Sid);
				_project.Content.Sid = Sid;
				hasLockProgramDemand = true;
				result = true;

			}

			if (IsSidExtChanged())
			{
				Logger.Log.Write(Verbosity.Info, "Changed SidExt from {0} to {1}", _project.Content.SidExt, SidExt);
				_project.Content.SidExt = SidExt;
				hasLockProgramDemand = true;
				result = true;
			}

			if (IsNetIdChanged())
			{
				Logger.Log.Write(Verbosity.Info, "Changed NetId from {0} to {1}", _project.Content.NetId, NetId);
				_project.Content.NetId = NetId;
				hasLockProgramDemand = true;
				result = true;
			}

			if (IsAutoDaiExportChanged())
			{
				Logger.Log.Write(Verbosity.Info, "Changed IsAutoDaiExport from {0} to {1}", _project.Content.IsAutoDaiExport, AutoDaiExport);
				_project.Content.IsAutoDaiExport = AutoDaiExport;
				result = true;
			}

			if (IsSidChanged2())
			{
				Logger.Log.Write(Verbosity.Info, "Changed Sid2 from {0} to {1}", _project.Content.Sid2, Sid2);
				_project.Content.Sid2 = Sid2;
				result = true;
			}

			if (IsSidExtChanged2())
			{
				Logger.Log.Write(Verbosity.Info, "Changed SidExt2 from {0} to {1}", _project.Content.SidExt2, SidExt2);
				_project.Content.SidExt2 = SidExt2;
				result = true;
			}

			if (IsAutoImportExportChanged2())
			{
				Logger.Log.Write(Verbosity.Info, "Changed IsAutoImportExport2 from {0} to {1}", _project.Content.IsAutoImportExport2, AutoImportExport2);
				_project.Content.IsAutoImportExport2 = AutoImportExport2;
				// Turning automatic import/export off also clears its stored path, so re-enabling
				// it starts without a path.
				if (!AutoImportExport2)
					_project.Content.PathAutoImportExport2 = null;
				result = true;
			}

			// The lock reset runs once, after all content fields are written, no matter how many
			// flag-setting changes occurred.
			if (hasLockProgramDemand)
				CommitLocksProgramDemandState();
			return result;
		}

		/// <summary>
		/// Walks every lock under every central node of the main window's current project. Locks in
		/// neither Error nor OK state are set back to Lock.DefaultState, and both the lock and its
		/// node are marked modified.
		/// </summary>
		private void CommitLocksProgramDemandState()
		{
			foreach (var lockNode in _mainWindow.View.Project.Content.CenNodes.SelectMany(x => x.LockNodes))
			{
				if (lockNode.Lock.State != (int)LockState.Error && lockNode.Lock.State != (int)LockState.OK)
				{
					Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode);
					Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock);
					lockNode.Lock.State = Lock.DefaultState;
					lockNode.Lock.IsModified = true;
					lockNode.IsModified = true;
				}
			}
		}

		public bool IsOldSysPwdNotEmpty2
		{
			get { return _isOldSysPwdNotEmpty2; }
			set
			{
				if (_isOldSysPwdNotEmpty2 != value)
				{
					_isOldSysPwdNotEmpty2 = value;
					OnPropertyChanged("IsOldSysPwdNotEmpty2");
				}
			}
		}

		public bool IsOldSysPwdOk2
		{
			get { return _isOldSysPwdOk2; }
			set
			{
				if (_isOldSysPwdOk2 != value)
				{
					_isOldSysPwdOk2 = value;
					OnPropertyChanged("IsOldSysPwdOk2");
				}
			}
		}

		public SecureString OldSysPwd2
		{
			get { return _oldSysPwd2; }
			set
			{
				if (!ReferenceEquals(_oldSysPwd2, value))
				{
					_oldSysPwd2 = value;
					OnSetOldSysPwd2(value);
					OnPropertyChanged("OldSysPwd2");
				}
			}
		}

		public SecureString SysPwd2
		{
			get { return _sysPwd2; }
			set
			{
				if (!ReferenceEquals(_sysPwd2, value))
				{
					_sysPwd2 = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("SysPwd2");
				}
			}
		}

		public SecureString SysPwdConfirm2
		{
			get { return _sysPwdConfirm2; }
			set
			{
				if (!ReferenceEquals(_sysPwdConfirm2, value))
				{
					_sysPwdConfirm2 = value;
					OnSetPwd();
					OnChanged();
					OnPropertyChanged("SysPwdConfirm2");
				}
			}
		}

		public int Sid2
		{
			get { return _sid2; }
			set
			{
				if (_sid2 != value)
				{
					_sid2 = value;
					OnSetSid2(value);
					OnPropertyChanged("Sid2");
				}
			}
		}

		public int SidExt2
		{
			get { return _sidExt2; }
			set
			{
				if (_sidExt2 != value)
				{
					_sidExt2 = value;
					OnSetSidExt2(value);
					OnPropertyChanged("SidExt2");
				}
			}
		}


		public string PwdError23
		{
			get { return _pwdError23; }
			set
			{
				if (_pwdError23 != value)
				{
					_pwdError23 = value;
					Errors["PwdError23"] = value;
					OnPropertyChanged("PwdError23");
				}
			}
		}
		public string PwdError24
		{
			get { return _pwdError24; }
			set
			{
				if (_pwdError24 != value)
				{
					_pwdError24 = value;
					Errors["PwdError24"] = value;
					OnPropertyChanged("PwdError24");
				}
			}
		}

		public DelegateCommand LoadKeyCommand2
		{
			get { return _mainWindow.View.ImportCommand2; }
		}

		public DelegateCommand SaveKeyCommand2
		{
			get { return _mainWindow.View.ExportCommand2; }
		}

		public DelegateCommand ResetKeysCommand2
		{
			get
			{
				if (_resetKeysCommand2 == null)
					_resetKeysCommand2 = new DelegateCommand(OnResetKeysCommand2Executed, OnResetKeysCommand2CanExecute);

				return _resetKeysCommand2;
			}
		}

		public bool AutoImportExport2
		{
			get { return _autoImportExport2; }
			set
			{
				if (_autoImportExport2 != value)
				{
					_autoImportExport2 = value;
					OnChanged();
					OnPropertyChanged("AutoImportExport2");
				}
			}
		}

		/// <summary>
		/// Verifies the old second system password by hashing it with CreateKey2 and comparing the
		/// result with Spwd2.
		/// </summary>
		private void OnSetOldSysPwd2(SecureString value)
		{
			IsOldSysPwdOk2 = _project != null && _oldSysPwd2 != null && _oldSysPwd2.Length > 0
				&& DeviceService.CreateKey2(Utilities.ConvertToString(_oldSysPwd2)).SequenceEqual(_project.Content.Spwd2);
		}

		private bool IsSysPwdChanged2()
		{
			return (_sysPwd2 != null && _sysPwd2.Length > 0)
				|| (_sysPwdConfirm2 != null && _sysPwdConfirm2.Length > 0);
		}

		/// <summary>
		/// Same rule as IsSysPwdValid: both fields at least 8 characters, and PwdError23/24 empty.
		/// </summary>
		private bool IsSysPwdValid2()
		{
			return IsSysPwdChanged2()
				&& _sysPwd2 != null && _sysPwdConfirm2 != null
				&& _sysPwd2.Length > 7 && _sysPwdConfirm2.Length > 7
				&& PwdError23 == null
				&& PwdError24 == null;
		}

		/// <summary>
		/// Sid2 and SidExt2 share the bounds and message of Sid and SidExt, but record errors under
		/// their own keys.
		/// </summary>
		private void OnSetSid2(int value)
		{
			Errors["Sid2"] = value < ProjectContent.SidMin || value > ProjectContent.SidMax
				? string.Format(Properties.Resources.ValueMustBeBetween, ProjectContent.SidMin, ProjectContent.SidMax)
				: null;

			OnChanged();
		}

		private void OnSetSidExt2(int value)
		{
			Errors["SidExt2"] = value < ProjectContent.SidExtMin || value > ProjectContent.SidExtMax
				? string.Format(Properties.Resources.ValueMustBeBetween, ProjectContent.SidExtMin, ProjectContent.SidExtMax)
				: null;

			OnChanged();
		}

		private bool IsSidChanged2()
		{
			return _project != null && _project.Content.Sid2 != _sid2;
		}

		private bool IsSidValid2()
		{
			return _sid2 >= ProjectContent.SidMin && _sid2 <= ProjectContent.SidMax;
		}

		private bool IsSidExtChanged2()
		{
			return _project != null && _project.Content.SidExt2 != _sidExt2;
		}

		private bool IsSidExtValid2()
		{
			return _sidExt2 >= ProjectContent.SidExtMin && _sidExt2 <= ProjectContent.SidExtMax;
		}

		/// <summary>
		/// Allowed only for a project that is not a template, because Refresh sets CanEditLS to
		/// false for templates.
		/// </summary>
		private bool OnResetKeysCommand2CanExecute(object parameter)
		{
			return _project != null && CanEditLS;
		}

		/// <summary>
		/// Asks for confirmation, then clears the four stored keys directly on the project, without
		/// waiting for Commit.
		/// </summary>
		private void OnResetKeysCommand2Executed(object parameter)
		{
			var result = new MessageWindowModel
			{
				Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.ResetKeys),
				Message = Properties.Resources.AreYouSureToReset,
				MessageBoxButton = MessageBoxButton.YesNo,
				MessageBoxImage = MessageBoxImage.Question,
				MessageBoxResult = MessageBoxResult.No
			}.Show();

			Logger.Log.Write(Verbosity.Info, "result={0}", result.ToString());

			// Here a null answer counts as "no", unlike the prompts in Commit, which proceed on
			// null.
			if (!result.GetValueOrDefault())
				return;

			_project.Content.SKey1 = null;
			_project.Content.RKey1 = null;
			_project.Content.SKey2 = null;
			_project.Content.RKey2 = null;

			Logger.Log.Write(Verbosity.Info, "Project content is modified.");

			// Both the content and the project are flagged modified, and RefreshCommands lets the
			// main window's commands re-evaluate against the cleared keys.
			_project.Content.IsModified = true;
			_project.IsModified = true;

			_mainWindow.View.RefreshCommands();
		}

		/// <summary>
		/// Compares the edited automatic import/export flag with the saved one. With no project it
		/// reports "unchanged".
		/// </summary>
		private bool IsAutoImportExportChanged2()
		{
			return _project != null && _project.Content.IsAutoImportExport2 != _autoImportExport2;
		}
	}
}
