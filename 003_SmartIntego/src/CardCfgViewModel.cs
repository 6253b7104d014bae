using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SmartIntego
{
    /// <summary>
    /// The card configuration page of the online workflow: the reading method (UidIdx, which also
    /// picks the card template), unique id, return timeout and one row per parameter of the card
    /// template, filled from the selected CardCfg. A valid change is written back into the CardCfg,
    /// which marks it (every lock then asks to be programmed again) and the project modified.
    /// </summary>
    public sealed class CardCfgViewModel : ViewModelBase
    {
        private readonly MainWindowModel _mainWindow;
        private readonly DeviceService _deviceService;
        private readonly ObservableCollection<CardCfgParamViewModel> _params = new ObservableCollection<CardCfgParamViewModel>();
        private TreeNodeViewModel _currentNodeView;
        private CardCfg _cardCfg;
        private NativeMethods.CardParam[] _cardParams;
        private int _uidIdx;
        private bool _isUniqueId;
        private int _returnTimeout;
        private bool _isAlwaysTxUid;
        private bool _isUidMixedMode;

        public CardCfgViewModel(MainWindowModel mainWindow)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _deviceService = ServiceProvider.Current.GetService<DeviceService>();
        }

        public ObservableCollection<CardCfgParamViewModel> Params
        {
            get { return _params; }
        }

        /// <summary>
        /// 0 user data, 1 UID, 2 short UID 1, 3 short UID 2. A change loads the parameters of the
        /// card template that goes with it (CardCfg.Uids) in place of the stored ones.
        /// </summary>
        public int UidIdx
        {
            get { return _uidIdx; }
            set
            {
                if (_uidIdx != value)
                {
                    _uidIdx = value;
                    if (Commit(x => x.UidIdx = value))
                    {
                        _cardCfg.Params.Clear();
                        LoadParams();
                    }

                    OnPropertyChanged(nameof(UidIdx));
                }
            }
        }

        public bool IsUniqueId
        {
            get { return _isUniqueId; }
            set
            {
                if (_isUniqueId != value)
                {
                    _isUniqueId = value;
                    Commit(x => x.IsUniqueId = value);
                    OnPropertyChanged(nameof(IsUniqueId));
                }
            }
        }

        /// <summary>
        /// Valid from 10 to 250 (as CardCfg.Validate checks); only a valid value is written back.
        /// </summary>
        public int ReturnTimeout
        {
            get { return _returnTimeout; }
            set
            {
                if (_returnTimeout != value)
                {
                    _returnTimeout = value;
                    bool isValid = value >= 10 && value <= 250;
                    Errors[nameof(ReturnTimeout)] = isValid ? null : string.Format(Properties.Resources.ValueMustBeBetween, 10, 250);
                    if (isValid) Commit(x => x.ReturnTimeout = value);
                    OnPropertyChanged(nameof(ReturnTimeout));
                }
            }
        }

        /// <summary>
        /// Some lock of the project always transmits the UID, which the lock page allows only while
        /// IsUniqueId is off; so IsUniqueId is not to be switched on.
        /// </summary>
        public bool IsAlwaysTxUid
        {
            get { return _isAlwaysTxUid; }
            private set
            {
                if (_isAlwaysTxUid != value)
                {
                    _isAlwaysTxUid = value;
                    OnPropertyChanged(nameof(IsAlwaysTxUid));
                }
            }
        }

        /// <summary>
        /// Some lock of the project mixes user data and UID, which the lock page allows only with
        /// UidIdx 0; so UidIdx is not to be changed.
        /// </summary>
        public bool IsUidMixedMode
        {
            get { return _isUidMixedMode; }
            private set
            {
                if (_isUidMixedMode != value)
                {
                    _isUidMixedMode = value;
                    OnPropertyChanged(nameof(IsUidMixedMode));
                }
            }
        }

        /// <summary>
        /// A node tagged with a CardCfg shows it; any other node or null empties the page.
        /// </summary>
        public TreeNodeViewModel CurrentNodeView
        {
            get { return _currentNodeView; }
            set
            {
                // Without a current node the setters below only load, they do not write back.
                _currentNodeView = null;
                _cardCfg = value?.Tag as CardCfg;
                _params.Clear();

                if (_cardCfg != null)
                {
                    UidIdx = _cardCfg.UidIdx;
                    IsUniqueId = _cardCfg.IsUniqueId;
                    ReturnTimeout = _cardCfg.ReturnTimeout;
                    _currentNodeView = value;
                    LoadParams();
                }
                else
                {
                    Errors[nameof(ReturnTimeout)] = null;
                }

                _currentNodeView = value;
                RefreshIsAlwaysTxUidAndIsUidMixedMode(_cardCfg != null);
            }
        }

        /// <summary>
        /// With refresh, reads IsAlwaysTxUid and IsUidMixedMode from the project's locks (the lock
        /// page calls this after changing them); without, clears them.
        /// </summary>
        internal void RefreshIsAlwaysTxUidAndIsUidMixedMode(bool refresh)
        {
            List<Lock> locks = refresh && _mainWindow.View.Project != null
                ? _mainWindow.View.Project.Content.CenNodes.SelectMany(x => x.LockNodes).Select(x => x.Lock).ToList()
                : new List<Lock>();
            IsAlwaysTxUid = locks.Any(x => x.IsAlwaysTxUid);
            IsUidMixedMode = locks.Any(x => x.AdvDataAndUidMixedMode);
        }

        /// <summary>
        /// Fills the rows from the card template of UidIdx; parameters the configuration lacks are
        /// added to it, which marks it modified.
        /// </summary>
        private void LoadParams()
        {
            _params.Clear();
            try
            {
                int cardTmplId = CardCfg.Uids[_cardCfg.UidIdx];
                _cardParams = _deviceService.GetCardTypeParams(cardTmplId);
                if (CardCfgViewModel2.FillParams(_params, _cardParams, _cardCfg.Params,
                    x => _deviceService.GetCardTypeParamValues(cardTmplId, x), OnVerify))
                {
                    SetModified();
                }
            }
            catch (Exception ex)
            {
                _params.Clear();
                CardCfgViewModel2.ShowError(ex);
            }
        }

        /// <summary>
        /// Applies a change to the shown configuration and marks it modified; false while no node
        /// is current (loading).
        /// </summary>
        private bool Commit(Action<CardCfg> apply)
        {
            if (_currentNodeView == null)
            {
                return false;
            }

            apply(_cardCfg);
            SetModified();
            return true;
        }

        private void SetModified()
        {
            _cardCfg.IsModified = true;
            _currentNodeView.IsTextBold = true;
            CardCfgViewModel2.SetAndRefreshModified(_mainWindow);
        }

        private string OnVerify(CardCfgParamViewModel row, string propertyName, string value)
        {
            return CardCfgViewModel2.VerifyParam(row, _cardParams, _cardCfg.Params,
                x => _deviceService.VerifyCardTypeParam(CardCfg.Uids[_cardCfg.UidIdx], x), SetModified);
        }
    }
}
