using System;

namespace SmartIntego
{
    /// <summary>
    /// The door monitoring dialog of an online lock; the caller fills it, and after OK (dialog result
    /// true) reads the values back into the lock.
    /// </summary>
    public sealed class LockDoorMonitoringViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;
        private DelegateCommand _okCommand;

        public LockDoorMonitoringViewModel(DialogWindowModel dialogWindow)
        {
            _dialogWindow = dialogWindow ?? throw new ArgumentNullException(nameof(dialogWindow));
            _dialogWindow.View = this;
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(), Properties.Resources.LockDoorMonitoring);
            _dialogWindow.Height = 395;
            _dialogWindow.Width = 528;
        }

        /// <summary>
        /// The scan cycles (ms) the lock takes (the values the manager's device export knows).
        /// </summary>
        public int[] ScanPeriodes { get; } = { 0, 500, 1000, 2000, 3000, 4000, 5000, 10000 };

        /// <summary>
        /// The door-open alarm times (s) the lock takes.
        /// </summary>
        public int[] DoorOpenLogs { get; } = { 0, 12, 30, 60, 120, 300, 480 };

        /// <summary>
        /// The lock's feature flags, for what the view offers.
        /// </summary>
        public bool IsDmErConfFeature { get; set; }

        public bool IsCustomSensorsFeature { get; set; }

        public int ScanPeriode { get; set; }

        public int DoorOpenLog { get; set; }

        public bool IsDoorOpenExtInv { get; set; }

        public bool IsBoltExtInv { get; set; }

        public bool IsAlarm { get; set; }

        public bool IsDoorOpenLog { get; set; }

        public bool IsBoltEventLog { get; set; }

        public bool IsHandleSensorLog { get; set; }

        public DelegateCommand OkCommand
        {
            get { return _okCommand ?? (_okCommand = new DelegateCommand(x => _dialogWindow.DialogResult = true)); }
        }
    }
}
