/*
 * Holds one editable card configuration parameter for data binding: an index, an internal name, a
 * display name and a string value, plus flags that choose how the value is edited. Each change to
 * Value runs a caller-supplied verifier. The verifier's message is stored in the base class's
 * Errors under the property name before the change is announced. VerifyAll runs the same verifier
 * for Index while a flag is raised.
 */
using System;
using System.Collections.ObjectModel;

namespace SmartIntego
{
    #region CardCfgParamViewModel
    public sealed class CardCfgParamViewModel : ViewModelBase
    {
        /// <summary>
        /// Verifier called with this instance, the property name and the new value as text; the
        /// string it returns becomes that property's entry in Errors.
        /// </summary>
        private readonly Func<CardCfgParamViewModel, string, string, string> _verify;
        private int _index;
        private string _nameText;
        private string _value;
        private readonly ObservableCollection<string> _values = new ObservableCollection<string>();
        private bool _isEnabled = true;

        public CardCfgParamViewModel(Func<CardCfgParamViewModel, string, string, string> verify)
        {
            _verify = verify;
        }

        /// <summary>
        /// Assigns _value directly instead of going through Value, so the starting value is neither
        /// verified nor announced as a change.
        /// </summary>
        public CardCfgParamViewModel(int index, string name, string displayName, string value, Func<CardCfgParamViewModel, string, string, string> verify)
            : this(verify)
        {
            _index = index;
            Name = name;
            NameText = displayName;
            _value = value;
        }

        #region IsEnabled property
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }
        #endregion

        #region Index property
        public int Index
        {
            get { return _index; }
            set
            {
                if (_index != value)
                {
                    _index = value;
                    OnPropertyChanged(nameof(Index));
                }
            }
        }
        #endregion

        #region NameText property
        public string NameText
        {
            get { return _nameText; }
            set
            {
                if (_nameText != value)
                {
                    _nameText = value;
                    OnPropertyChanged(nameof(NameText));
                }
            }
        }
        #endregion

        #region Name property
        public string Name { get; set; }
        #endregion

        #region Value property
        public string Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    // Verification runs before PropertyChanged, so anything reacting to the change
                    // already sees the updated error entry.
                    OnVerify(nameof(Value), value);
                    OnPropertyChanged(nameof(Value));
                }
            }
        }
        #endregion

        #region UseValues property
        public bool UseValues { get; set; }
        #endregion

        #region Values property
        /// <summary>
        /// Getter only: the collection instance never changes, and callers fill or clear it in
        /// place.
        /// </summary>
        public ObservableCollection<string> Values
        {
            get { return _values; }
        }
        #endregion

        #region UsePwdBox property
        public bool UsePwdBox { get; set; }
        #endregion

        #region UsePwdMenu property
        public bool UsePwdMenu { get; set; }
        #endregion

        private void OnVerify(string propertyName, string value)
        {
            Errors[propertyName] = _verify(this, propertyName, value);
        }

        internal bool VerifyAllInProgress;
        /// <summary>
        /// VerifyAllInProgress is true only while the verifier runs inside this call, so the
        /// verifier can tell this call apart from an edit of Value. Only Index is checked, passed
        /// as its decimal text.
        /// </summary>
        internal void VerifyAll()
        {
            VerifyAllInProgress = true;
            OnVerify(nameof(Index), _index.ToString());
            VerifyAllInProgress = false;
        }
    }
    #endregion
}
