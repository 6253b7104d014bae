using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SmartIntego
{
    /// <summary>
    /// The card configuration page of the offline workflow: one row per parameter of the card
    /// template, filled from the selected CardCfg2. Each edit is checked by the card library and,
    /// when valid, written back into the CardCfg2, which marks it and the project modified.
    /// </summary>
    public sealed class CardCfgViewModel2 : ViewModelBase
    {
        private readonly MainWindowModel _mainWindow;
        private readonly DeviceService _deviceService;
        private readonly ObservableCollection<CardCfgParamViewModel> _params = new ObservableCollection<CardCfgParamViewModel>();
        private TreeNodeViewModel _currentNodeView;
        private CardCfg2 _cardCfg;
        private NativeMethods.CardParam[] _cardParams;

        public CardCfgViewModel2(MainWindowModel mainWindow)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _deviceService = ServiceProvider.Current.GetService<DeviceService>();
        }

        public ObservableCollection<CardCfgParamViewModel> Params
        {
            get { return _params; }
        }

        /// <summary>
        /// The card template: the configuration's Type; an unset Type (0, a new configuration) takes
        /// DESFire, the card the page offers.
        /// </summary>
        private NativeMethods.CardName2 CardName
        {
            get { return _cardCfg.Type != 0 ? (NativeMethods.CardName2)_cardCfg.Type : NativeMethods.CardName2.DESFire; }
        }

        /// <summary>
        /// A node tagged with a CardCfg2 fills the rows from its card template; any other node or
        /// null empties the page.
        /// </summary>
        public TreeNodeViewModel CurrentNodeView
        {
            get { return _currentNodeView; }
            set
            {
                _cardCfg = value?.Tag as CardCfg2;
                _params.Clear();

                if (_cardCfg != null)
                {
                    try
                    {
                        NativeMethods.CardName2 cardName = CardName;
                        _cardParams = _deviceService.GetCardTypeParams2(cardName);
                        bool isChanged = _cardCfg.Type != (int)cardName;
                        _cardCfg.Type = (int)cardName;
                        isChanged |= FillParams(_params, _cardParams, _cardCfg.Params,
                            x => _deviceService.GetCardTypeParamValues2(cardName, x), OnVerify);
                        if (isChanged) SetModified(_cardCfg, value);
                    }
                    catch (Exception ex)
                    {
                        _params.Clear();
                        ShowError(ex);
                    }
                }

                _currentNodeView = value;
            }
        }

        /// <summary>
        /// Marks the project content and the project modified and refreshes the commands.
        /// </summary>
        internal void SetAndRefreshModified()
        {
            SetAndRefreshModified(_mainWindow);
        }

        internal static void SetAndRefreshModified(MainWindowModel mainWindow)
        {
            if (mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Project content is modified.");
                mainWindow.View.Project.Content.IsModified = true;
                mainWindow.View.Project.IsModified = true;
                mainWindow.View.RefreshCommands();
            }
        }

        private void SetModified(CardCfg2 cardCfg, TreeNodeViewModel nodeView)
        {
            cardCfg.IsModified = true;
            nodeView.IsTextBold = true;
            SetAndRefreshModified();
        }

        private string OnVerify(CardCfgParamViewModel row, string propertyName, string value)
        {
            return VerifyParam(row, _cardParams, _cardCfg.Params,
                x => _deviceService.VerifyCardTypeParam2(CardName, x),
                () => SetModified(_cardCfg, _currentNodeView));
        }

        /// <summary>
        /// Fills rows with the template's parameters in its order, each with the value stored under
        /// its name. A parameter the stored list lacks is added to it with the template's value and
        /// marked modified; returns true when any was added. The values a parameter may take come
        /// from getValues (an empty list: free text). Then every row is verified as it stands.
        /// </summary>
        internal static bool FillParams(ObservableCollection<CardCfgParamViewModel> rows, NativeMethods.CardParam[] cardParams, List<CardCfgParam> stored, Func<string, string[]> getValues, Func<CardCfgParamViewModel, string, string, string> verify)
        {
            bool isAdded = false;
            for (int i = 0; i < cardParams.Length; i++)
            {
                string name = cardParams[i].Name;
                CardCfgParam param = stored.FirstOrDefault(x => x.Name == name);
                if (param == null)
                {
                    param = new CardCfgParam { Name = name, Value = cardParams[i].Value, IsModified = true };
                    stored.Add(param);
                    isAdded = true;
                }

                var row = new CardCfgParamViewModel(i + 1, name, name, param.Value, verify);
                string[] values = getValues(name);
                row.UseValues = values.Length > 0;
                values.ForEach(x => row.Values.Add(x));
                rows.Add(row);
            }

            rows.ForEach(x => x.VerifyAll());
            return isAdded;
        }

        /// <summary>
        /// The verify callback of a row: the row's value goes to the library with its template
        /// parameter (verify returns 0 when valid, else an error code, whose text is returned). A
        /// valid user edit (not the bulk check) clears the error the bulk check left and, when it
        /// differs from the stored value, is written into the stored parameter, which is marked
        /// modified, and written is called.
        /// </summary>
        internal static string VerifyParam(CardCfgParamViewModel row, NativeMethods.CardParam[] cardParams, List<CardCfgParam> stored, Func<NativeMethods.CardParam, int> verify, Action written)
        {
            NativeMethods.CardParam cardParam = cardParams.First(x => x.Name == row.Name);
            cardParam.Value = row.Value;
            int result = verify(cardParam);
            if (result != 0)
            {
                return NativeMethods.GetErrorString(result);
            }

            if (!row.VerifyAllInProgress)
            {
                if (!string.IsNullOrEmpty(row[nameof(row.Index)]))
                {
                    row.VerifyAll();
                }

                CardCfgParam param = stored.First(x => x.Name == row.Name);
                if (param.Value != row.Value)
                {
                    param.Value = row.Value;
                    param.IsModified = true;
                    written();
                }
            }

            return null;
        }

        /// <summary>
        /// Shows a failed card-library call, as the other pages do.
        /// </summary>
        internal static void ShowError(Exception ex)
        {
            string message = Utilities.FormatErrorMessage(ex);
            Logger.Log.Write(Verbosity.Error, message);
            var dialogWindow = new DialogWindowModel();
            new MessageViewModel(dialogWindow) { MessageType = MessageType.Error, Message = message };
            dialogWindow.Show();
        }
    }
}
