/*
 * Index and Action are plain auto-properties with no notification, so changing them after binding
 * is not pushed to the view. The three result properties compare the new value first and notify
 * only on a real change.
 */
namespace SmartIntego
{
    /// <summary>
    /// One row of a lock's task list; the execution time and result are updated in place after the
    /// tasks have run.
    /// </summary>
    public sealed class LockTaskViewModel2 : ViewModelBase
    {
        private string _executionTime;
        private string _result;
        private string _resultImageUri;

        public int Index { get; set; }

        public string Action { get; set; }

        public string ExecutionTime
        {
            get { return _executionTime; }
            set
            {
                // The string != comparison is ordinal and by value, so setting an equal string
                // again raises no PropertyChanged.
                if (_executionTime != value)
                {
                    _executionTime = value;
                    OnPropertyChanged(nameof(ExecutionTime));
                }
            }
        }

        public string Result
        {
            get { return _result; }
            set
            {
                if (_result != value)
                {
                    _result = value;
                    OnPropertyChanged(nameof(Result));
                }
            }
        }

        public string ResultImageUri
        {
            get { return _resultImageUri; }
            set
            {
                if (_resultImageUri != value)
                {
                    _resultImageUri = value;
                    OnPropertyChanged(nameof(ResultImageUri));
                }
            }
        }
    }
}
