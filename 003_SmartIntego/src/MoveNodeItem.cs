namespace SmartIntego
{
    /// <summary>
    /// One lock of the move dialog; the ticked ones are moved.
    /// </summary>
    public sealed class MoveNodeItem : ViewModelBase
    {
        private bool _isSelected;

        public string Text { get; set; }

        public LockNode LockNode { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }
    }
}
