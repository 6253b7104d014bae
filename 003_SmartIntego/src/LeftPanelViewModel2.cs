/*
 * Builds and drives the left navigation tree of the main window. It lists one node per card
 * configuration of the current project, then a single Locks node with area children and lock
 * grandchildren. It swaps the shared main panel between four child view models, each created once
 * in the constructor and reused for every selection. Selecting a card configuration can first
 * require a password check against the project's stored key. It also maps lock states and
 * device-state bit masks to icons and texts, finds lock nodes by name, and gathers validation
 * errors from the child views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace SmartIntego
{
    public sealed class LeftPanelViewModel2 : ViewModelBase
    {
        /// <summary>
        /// Tag strings set on the two group nodes. OnItemSelected compares against them with
        /// Equals, not by reference.
        /// </summary>
        private const string CardCfgsTag = "CARDCFGS";
        private const string LocksTag = "LOCKS";

        private readonly MainWindowModel _mainWindow;
        private readonly ObservableCollection<TreeNodeViewModel> _items = new ObservableCollection<TreeNodeViewModel>();
        private TreeNodeViewModel _selectedTreeNodeView;

        /// <summary>
        /// This node is created once and re-added on every full rebuild. Refresh therefore clears
        /// its children before adding areas again.
        /// </summary>
        private readonly TreeNodeViewModel _locksTreeNodeView;
        private readonly CardCfgViewModel2 _cardCfgView2;
        private readonly LockSectorViewModel2 _lockSectorView2;
        private readonly LocksViewModel2 _locksView2;

        private readonly LockViewModel2 _lockView2;

        #region Construction

        /// <summary>初始化 <see cref="LeftPanelViewModel2"/> 類別的新執行個體。</summary>
        public LeftPanelViewModel2(MainWindowModel mainWindow)
        {
            // Everything below dereferences _mainWindow, so a null value is refused up front.
            if (mainWindow == null) throw new ArgumentNullException(nameof(mainWindow));

            _mainWindow = mainWindow;

            _locksTreeNodeView = new TreeNodeViewModel
            {
                ImageUri =
                    "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodes.png",
                Text = Properties.Resources.Locks,
                Tag = LocksTag
            };

            // All four panel view models share the main window. OnItemSelected only repoints them
            // through CurrentNodeView and never recreates them.
            _cardCfgView2 = new CardCfgViewModel2(_mainWindow);
            _lockSectorView2 = new LockSectorViewModel2(_mainWindow);
            _locksView2 = new LocksViewModel2(_mainWindow);
            _lockView2 = new LockViewModel2(_mainWindow);
        }

        #endregion

        #region Properties

        public ObservableCollection<TreeNodeViewModel> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Marks both the project content and the project itself as modified and refreshes the
        /// window commands. It does nothing when no project is loaded.
        /// </summary>
        internal void SetAndRefreshModified()
        {
            if (_mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Project content is modified.");
                _mainWindow.View.Project.Content.IsModified = true;
                _mainWindow.View.Project.IsModified = true;
                _mainWindow.View.RefreshCommands();
            }
        }

        private void RefreshCommands()
        {
        }

        internal CardCfgViewModel2 CardCfgView
        {
            get { return _cardCfgView2; }
        }

        /// <summary>
        /// True when any child view, or any card configuration parameter, has a non-empty Error. It
        /// checks the same sources as GetLastInputError, so that method returns non-null exactly
        /// when this is true.
        /// </summary>
        internal bool HasInputErrors
        {
            get
            {
                return
                    !string.IsNullOrEmpty(_cardCfgView2.Error) ||
                    _cardCfgView2.Params.Any(x => !string.IsNullOrEmpty(x.Error)) ||
                    !string.IsNullOrEmpty(_locksView2.Error) ||
                    !string.IsNullOrEmpty(_lockView2.Error) ||
                    !string.IsNullOrEmpty(_lockSectorView2.Error);
            }
        }

        /// <summary>
        /// Returns the first error found, checking in this fixed order: card configuration, its
        /// parameters, the locks list, a single lock, then the area view. Returns null when all are
        /// empty.
        /// </summary>
        internal string GetLastInputError()
        {
            if (!string.IsNullOrEmpty(_cardCfgView2.Error)) return _cardCfgView2.Error;

            CardCfgParamViewModel cardCfgParamView =
                _cardCfgView2.Params.FirstOrDefault(x => !string.IsNullOrEmpty(x.Error));
            if (cardCfgParamView != null) return cardCfgParamView.Error;

            if (!string.IsNullOrEmpty(_locksView2.Error)) return _locksView2.Error;

            if (!string.IsNullOrEmpty(_lockView2.Error)) return _lockView2.Error;

            if (!string.IsNullOrEmpty(_lockSectorView2.Error)) return _lockSectorView2.Error;

            return null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Routes a tree selection by the node's Tag. A CardCfg2, LockItem2 or AreaItem2 object
        /// picks the matching panel, and the two tag strings pick group pages. Anything else clears
        /// the panel. Every branch first clears the message text and finally records the node as
        /// the current selection.
        /// </summary>
        public void OnItemSelected(TreeNodeViewModel value)
        {
            _mainWindow.View.MainPanelView.MessageText2 = null;

            if (value.Tag is CardCfg2)
            {
                // The window title becomes "<project title> (<section>) - <assembly title>
                // V<version>", or just "<section> - ..." when no project is open. The same pattern
                // is repeated for each section below.
                _mainWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                    Utilities.GetAssemblyVersion(),
                    _mainWindow.View.Project != null
                        ? string.Format("{0} ({1})", _mainWindow.View.Project.Title, Properties.Resources.CardCfg)
                        : Properties.Resources.CardCfg);

                // The password prompt appears only when the content has a stored Apwd that has not
                // yet been accepted. Once accepted, IsApwdOk skips the prompt on later selections.
                if (_mainWindow.View.Project != null && _mainWindow.View.Project.Content.Apwd != null && !_mainWindow.View.Project.Content.IsApwdOk)
                {
                    System.Security.SecureString pwd = PromptForPassword();
                    // The typed password is turned into a 16-byte key with Encryptor.CreateKey and
                    // compared byte by byte with Apwd. A cancelled dialog yields null and counts
                    // as a failure.
                    if (pwd != null && Encryptor.CreateKey(Utilities.ConvertToString(pwd), 16).SequenceEqual(_mainWindow.View.Project.Content.Apwd))
                    {
                        _mainWindow.View.MainPanelView.View2 = _cardCfgView2;
                        _cardCfgView2.CurrentNodeView = value;
                        // The flag is set on the content object, so acceptance lasts as long as
                        // that content is loaded.
                        _mainWindow.View.Project.Content.IsApwdOk = true;
                    }
                    else
                    {
                        // On failure the panel is emptied and a not-authorized message is shown in
                        // its place. The card view's CurrentNodeView is left unchanged.
                        _mainWindow.View.MainPanelView.MessageText2 = Properties.Resources.NotAuthorizedToViewThisPage;
                        _mainWindow.View.MainPanelView.View2 = null;
                    }
                }
                else
                {
                    _mainWindow.View.MainPanelView.View2 = _cardCfgView2;
                    _cardCfgView2.CurrentNodeView = value;
                }
            }
            else if (value.Tag is LockItem2)
            {
                _mainWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                    Utilities.GetAssemblyVersion(),
                    _mainWindow.View.Project != null
                        ? string.Format("{0} ({1})", _mainWindow.View.Project.Title, Properties.Resources.Lock)
                        : Properties.Resources.Lock);

                _mainWindow.View.MainPanelView.View2 = _lockView2;
                _lockView2.CurrentNodeView = value;
            }
            else if (value.Tag is AreaItem2)
            {
                // EmptySelection runs first because it resets the title and the panel. The lines
                // after it then set both for the area.
                EmptySelection();

                _mainWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                    Utilities.GetAssemblyVersion(),
                    _mainWindow.View.Project != null
                        ? string.Format("{0} ({1})", _mainWindow.View.Project.Title, Properties.Resources.Area)
                        : Properties.Resources.Area);

                _mainWindow.View.MainPanelView.View2 = _lockSectorView2;
                _lockSectorView2.CurrentNodeView = value;
            }
            else if (Equals(value.Tag, LocksTag))
            {
                _mainWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                    Utilities.GetAssemblyVersion(),
                    _mainWindow.View.Project != null
                        ? string.Format("{0} ({1})", _mainWindow.View.Project.Title, Properties.Resources.Locks)
                        : Properties.Resources.Locks);

                // This branch does not call EmptySelection, so the other views keep their previous
                // CurrentNodeView.
                _mainWindow.View.MainPanelView.View2 = _locksView2;
            }
            else if (Equals(value.Tag, CardCfgsTag))
            {
                // The card group node gets a title but no panel: View2 stays null from
                // EmptySelection.
                EmptySelection();

                _mainWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                    Utilities.GetAssemblyVersion(),
                    _mainWindow.View.Project != null
                        ? string.Format("{0} ({1})", _mainWindow.View.Project.Title, Properties.Resources.CardCfgs)
                        : Properties.Resources.CardCfgs);
            }
            else
            {
                EmptySelection();
            }

            // Assigned after the branches, so the node is recorded even when EmptySelection has
            // just set this field to null.
            _selectedTreeNodeView = value;
            RefreshCommands();
        }

        /// <summary>
        /// Resets the title to the bare assembly title, removes the panel and detaches every
        /// node-bound view from its node.
        /// </summary>
        private void EmptySelection()
        {
            _mainWindow.Title = Utilities.GetAssemblyTitle();
            _mainWindow.View.MainPanelView.View2 = null;
            _cardCfgView2.CurrentNodeView = null;
            _lockSectorView2.CurrentNodeView = null;
            _lockView2.CurrentNodeView = null;
            _selectedTreeNodeView = null;
        }

        /// <summary>
        /// With clear set, the whole tree is rebuilt from the project. Without it, only the
        /// existing nodes are updated in place: bold text from the modified flags and lock icons
        /// from the current states.
        /// </summary>
        public void Refresh(bool clear)
        {
            // The Locks node is hidden for project templates and shown when no project is loaded.
            _locksTreeNodeView.IsVisible =
                _mainWindow.View.Project == null || !_mainWindow.View.Project.IsProjectTemplate;

            if (clear)
            {
                // Selection is dropped before the nodes are removed, so no view stays bound to a
                // node that is about to disappear.
                EmptySelection();

                Items.Clear();
                _locksTreeNodeView.Children.Clear();

                // With no project, the tree stays empty after clearing.
                if (_mainWindow.View.Project != null)
                {
                    //
                    // CardCfg2
                    //

                    foreach (CardCfg2 item in _mainWindow.View.Project.Content.CardCfgs2)
                    {
                        // Card nodes are added first, so Items.FirstOrDefault in
                        // SelectFirstCardCfgNode finds a card node whenever a project has one.
                        // Bold text marks a modified configuration.
                        Items.Add(new TreeNodeViewModel
                        {
                            ImageUri =
                                "pack://application:,,,/SmartIntego;component/Resources/Images/Card.png",
                            Text = Properties.Resources.CardCfgItem,
                            Tag = item,
                            IsTextBold = item.IsModified
                        });
                    }

                    //
                    // LOCKS
                    //

                    foreach (AreaItem2 area in _mainWindow.View.Project.Content.AreaConfig2.Areas)
                    {
                        // One child per area under the Locks node, tagged with the area itself so
                        // that selecting it opens the area view.
                        TreeNodeViewModel areaTreeNodeView = new TreeNodeViewModel
                        {
                            ImageUri = "pack://application:,,,/SmartIntego;component/Resources/Images/LockSectorNode.png",
                            Text = string.Format(Properties.Resources.AreaItem, area.Name),
                            Tag = area
                        };
                        _locksTreeNodeView.Children.Add(areaTreeNodeView);

                        foreach (LockItem2 lockItem in area.Locks)
                        {
                            // Lock nodes take their icon from the lock state, using the same
                            // mapping the in-place refresh applies later.
                            areaTreeNodeView.Children.Add(new TreeNodeViewModel
                            {
                                ImageUri = GetLockStateImageUri(lockItem.State),
                                Text = string.Format(Properties.Resources.LockItem, lockItem.Name),
                                Tag = lockItem
                            });
                        }
                    }

                    // The Locks node goes last, after all card nodes.
                    Items.Add(_locksTreeNodeView);
                }
            }
            else
            {
                // The in-place path touches only top-level nodes and lock grandchildren, and adds
                // or removes nothing. New or deleted items need a call with clear set.
                foreach (TreeNodeViewModel treeView in Items)
                {
                    CardCfg2 cardCfg = treeView.Tag as CardCfg2;
                    if (cardCfg != null) treeView.IsTextBold = cardCfg.IsModified;

                    ProjectContent pc = treeView.Tag as ProjectContent;
                    if (pc != null) treeView.IsTextBold = pc.WhiteListIsModified;
                }

                // Walks areas, then their locks, re-reading each lock's State so that icons follow
                // programming results.
                foreach (TreeNodeViewModel subTreeView in _locksTreeNodeView.Children)
                {
                    foreach (TreeNodeViewModel subSubTreeView in subTreeView.Children)
                    {
                        LockItem2 lockItem = subSubTreeView.Tag as LockItem2;
                        if (lockItem != null) subSubTreeView.ImageUri = GetLockStateImageUri(lockItem.State);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a lock state to an icon. Default and PermanentOpen share the plain lock icon, and
        /// any value outside the listed cases gets the unknown icon.
        /// </summary>
        internal string GetLockStateImageUri(LockItemState2 lockItemState2)
        {
            switch (lockItemState2)
            {
                case LockItemState2.New:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetNew.png";
                case LockItemState2.Default:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNode.png";
                case LockItemState2.Progammed:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodePrgOk.png";
                case LockItemState2.Error:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodePrgError.png";
                case LockItemState2.BatteryWarning:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeBatteryWarning.png";
                case LockItemState2.Deactivated:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetDeleted.png";
                case LockItemState2.PermanentOpen:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNode.png";
                default:
                    return "pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeUnknown.png";
            }
        }

        /// <summary>
        /// Takes a bit mask, so several states can be set at once. The icon follows a fixed
        /// priority: Error, then BatteryWarning, Deactivated, Progammed, PermanentOpen. A mask with
        /// both the Error and Progammed bits returns the error icon. With none of these bits set it
        /// returns null.
        /// </summary>
        internal string GetLockDeviceDataStateImageUri(int lockDeviceItemState2)
        {
            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.Error) != 0)
            {
                return "pack://application:,,,/SmartIntego;component/Resources/Images/Error.png";
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.BatteryWarning) != 0)
            {
                return "pack://application:,,,/SmartIntego;component/Resources/Images/BatteryWarning.png";
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.Deactivated) != 0)
            {
                return "pack://application:,,,/SmartIntego;component/Resources/Images/Deactivated.png";
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.Progammed) != 0)
            {
                return "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png";
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.PermanentOpen) != 0)
            {
                return "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png";
            }

            return null;
        }

        /// <summary>
        /// Localized text for a lock state. PermanentOpen uses a fixed English string, and unlisted
        /// values fall back to the enum name.
        /// </summary>
        internal string GetLockState(LockItemState2 lockItemState2)
        {
            switch (lockItemState2)
            {
                case LockItemState2.New:
                    return Properties.Resources.New;
                case LockItemState2.Default:
                    return Properties.Resources.NotProgrammed;
                case LockItemState2.Progammed:
                    return Properties.Resources.Ok;
                case LockItemState2.Error:
                    return Properties.Resources.ProgrammingError;
                case LockItemState2.BatteryWarning:
                    return Properties.Resources.BatteryWarning;
                case LockItemState2.Deactivated:
                    return Properties.Resources.Deactivated;
                case LockItemState2.PermanentOpen:
                    return "Permanent open";
                default:
                    return lockItemState2.ToString();
            }
        }

        /// <summary>
        /// Unlike the icon method, this lists every set bit, joined with ", " in the same priority
        /// order. A mask with the Error and BatteryWarning bits gives "&lt;Error&gt;,
        /// &lt;BatteryWarning&gt;". A mask with none of these bits, such as 0, returns its number
        /// as text, here "0".
        /// </summary>
        internal string GetLockDeviceDataState(int lockDeviceItemState2)
        {
            StringBuilder sb = new StringBuilder();

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.Error) != 0)
            {
                sb.Append(Properties.Resources.Error);
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.BatteryWarning) != 0)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Properties.Resources.BatteryWarning);
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.Deactivated) != 0)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Properties.Resources.Deactivated);
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.Progammed) != 0)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Properties.Resources.Programmed);
            }

            if ((lockDeviceItemState2 & (int) LockDeviceItemState2.PermanentOpen) != 0)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("Permanent open");
            }

            if (sb.Length > 0) return sb.ToString();

            return lockDeviceItemState2.ToString();
        }

        /// <summary>
        /// Selects the first top-level node, which after a full Refresh is a card node when the
        /// project has card configurations. It reads the project without a null check, so a project
        /// must be loaded whenever Items is non-empty. First throws if CardCfgs2 is empty.
        /// </summary>
        public void SelectFirstCardCfgNode(bool refreshAndCommit)
        {
            TreeNodeViewModel cardCfgMasterTreeView = Items.FirstOrDefault();
            if (cardCfgMasterTreeView != null)
            {
                CardCfg2 cardCfg2 = _mainWindow.View.Project.Content.CardCfgs2.First();
                // With refreshAndCommit set, the node is repointed to the current first
                // configuration before selection, so the panel binds to the current object.
                if (refreshAndCommit) cardCfgMasterTreeView.Tag = cardCfg2;

                // When the node is already selected, OnItemSelected is called directly to rebuild
                // the panel. Otherwise the IsSelected change is used.
                if (cardCfgMasterTreeView.IsSelected) OnItemSelected(cardCfgMasterTreeView);
                else cardCfgMasterTreeView.IsSelected = true;

                if (refreshAndCommit)
                {
                    // After selection, bold text and the modified state are re-synced from the
                    // configuration's IsModified flag.
                    cardCfgMasterTreeView.IsTextBold = cardCfg2.IsModified;
                    if (cardCfg2.IsModified) _cardCfgView2.SetAndRefreshModified();
                }
            }
        }

        public void SelectLocksNode()
        {
            _locksTreeNodeView.IsSelected = true;
        }

        /// <summary>
        /// Selects the first area node, or the Locks node itself when there are no areas.
        /// </summary>
        public void SelectFirstLockNode()
        {
            TreeNodeViewModel firstArea = _locksTreeNodeView.Children.FirstOrDefault();
            if (firstArea != null) firstArea.IsSelected = true;
            else _locksTreeNodeView.IsSelected = true;
        }

        /// <summary>
        /// Searches lock nodes only, matched by lock name, and selects the match. Returns whether
        /// one was found. A null flag counts as false.
        /// </summary>
        public bool SelectFirstNode(string text, bool? isMatchCase, bool? isMatchWholeWord, bool? isSearchUp)
        {
            // Empty text is refused with the same exception as null.
            if (string.IsNullOrEmpty(text)) throw new ArgumentNullException(nameof(text));

            Func<string, bool?, bool?, bool> compareText = (name, mc, mhw) =>
            {
                // Case-insensitive matching lowercases both sides with the current culture.
                string comparedName = mc.HasValue && mc.Value ? name : name.ToLower();
                string comparedText = mc.HasValue && mc.Value ? text : text.ToLower();
                // Whole-word here means the whole name must equal the text. Otherwise a substring
                // match is enough: "door" matches "Front Door" only when match case is off.
                return mhw.HasValue && mhw.Value ? comparedName == comparedText : comparedName.Contains(comparedText);
            };

            // Area and group nodes always fail this test because their Tag is not a LockItem2. The
            // comparison uses the method's own flags.
            Func<TreeNodeViewModel, bool?, bool?, bool> compareTreeNode = (node, mc, mhw) =>
            {
                LockItem2 lockItem = node.Tag as LockItem2;
                return lockItem != null && compareText(lockItem.Name, isMatchCase, isMatchWholeWord);
            };

            TreeNodeViewModel match;
            // Searching up takes the last match in the order Descendants yields, and searching
            // down takes the first. Either way, the search covers the whole tree rather than
            // starting from the current node.
            IEnumerable<TreeNodeViewModel> descendants = TreeNodeViewModel.Descendants(Items);

            if (isSearchUp.HasValue && isSearchUp.Value)
                match = descendants.LastOrDefault(x => compareTreeNode(x, isMatchCase, isMatchWholeWord));
            else
                match = descendants.FirstOrDefault(x => compareTreeNode(x, isMatchCase, isMatchWholeWord));

            if (match != null)
            {
                match.IsSelected = true;
                return true;
            }

            return false;
        }

        #region Private

        /// <summary>
        /// Shows a modal password dialog. Returns the typed password only when the dialog result is
        /// true, and null when it is false or unset.
        /// </summary>
        private System.Security.SecureString PromptForPassword()
        {
            Logger.Log.Write(Verbosity.Info, "Prompt for password");

            DialogWindowModel dialogWindow = new DialogWindowModel();
            PasswordViewModel pwdView = new PasswordViewModel(dialogWindow);

            return dialogWindow.Show().GetValueOrDefault() ? pwdView.Pwd : null;
        }

        #endregion

        #endregion
    }
}
