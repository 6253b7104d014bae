using System;

namespace VelviRio
{
    /// <summary>
    /// One row of a lock's task list. A new row matches a new LockTaskItem2 (Action 1, Result 1,
    /// not yet executed); a changed Action is written back through the owner's Commit.
    /// </summary>
    public sealed class LockTaskViewModel : ViewModelBase
    {
        private readonly LockViewModel _owner;
        private int _index;
        private int _action = 1;

        public LockTaskViewModel(LockViewModel owner)
        {
            if (owner == null)
                throw new ArgumentNullException("owner");
            _owner = owner;
        }

        public int Index
        {
            get { return _index; }
            set
            {
                if (_index != value)
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }
        }

        public int Action
        {
            get { return _action; }
            set
            {
                if (_action != value)
                {
                    _action = value;
                    _owner.Commit();
                    OnPropertyChanged("Action");
                }
            }
        }

        public string ExecutionTime { get; set; } = "-";

        public int Result { get; set; } = 1;
    }
}
