using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SmartIntego
{
    /// <summary>
    /// Builds the navigation tree of card configurations, the white list and the gateways and
    /// routers with their locks, and switches the main panel to the detail view that matches the
    /// selected node.
    /// </summary>
    public sealed class LeftPanelViewModel : ViewModelBase
    {
        private const string LocksTag = "LOCKS";

        private readonly MainWindowModel _mainWindow;
        /// <summary>
        /// Roots of the tree: one node per card configuration, the white list node, then the
        /// shared locks node, which are added only while a project is loaded.
        /// </summary>
        private readonly ObservableCollection<TreeNodeViewModel> _items = new ObservableCollection<TreeNodeViewModel>();
        private TreeNodeViewModel _selectedTreeNodeView;

        /// <summary>
        /// Created once and reused across refreshes, so its children are cleared and rebuilt rather
        /// than the node being replaced.
        /// </summary>
        private readonly TreeNodeViewModel _locksTreeNodeView;
        private readonly CardCfgViewModel _cardCfgView;
        private readonly WhiteListViewModel _whiteListView;
        private readonly LocksViewModel _locksView;

        private readonly LockViewModel _lockView;

        #region Construction

        public LeftPanelViewModel(MainWindowModel mainWindow)
        {
            // The detail views and every handler below read through the main window, so a null one
            // is rejected here.
            if (mainWindow == null) throw new ArgumentNullException(nameof(mainWindow));

            _mainWindow = mainWindow;

            _locksTreeNodeView = new TreeNodeViewModel
            {
                ImageUri = Names.LockNodesImageUri,
                Text = Properties.Resources.Locks,
                Tag = LocksTag
            };

            _cardCfgView = new CardCfgViewModel(_mainWindow);
            _whiteListView = new WhiteListViewModel(_mainWindow);
            _locksView = new LocksViewModel(_mainWindow);
            _lockView = new LockViewModel(_mainWindow);
        }

        #endregion

        #region Properties

        public ObservableCollection<TreeNodeViewModel> Items
        {
            get { return _items; }
        }

        internal CardCfgViewModel CardCfgView
        {
            get { return _cardCfgView; }
        }

        /// <summary>
        /// True when GetLastInputError finds a message.
        /// </summary>
        internal bool HasInputErrors
        {
            get { return GetLastInputError() != null; }
        }

        /// <summary>
        /// Returns the first error found, in a fixed order: card configuration, its parameters,
        /// locks, lock; null when there is none.
        /// </summary>
        internal string GetLastInputError()
        {
            if (!string.IsNullOrEmpty(_cardCfgView.Error)) return _cardCfgView.Error;

            CardCfgParamViewModel cardCfgParamView = _cardCfgView.Params.FirstOrDefault(x => !string.IsNullOrEmpty(x.Error));
            if (cardCfgParamView != null) return cardCfgParamView.Error;

            if (!string.IsNullOrEmpty(_locksView.Error)) return _locksView.Error;

            // The lock page's only input rule; its SID notice is no input error.
            if (!string.IsNullOrEmpty(_lockView["ScandFireModeTime"])) return _lockView["ScandFireModeTime"];

            return null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Every branch below assumes value is not null; a null selection throws when value.Tag is
        /// read.
        /// </summary>
        public void OnItemSelected(TreeNodeViewModel value)
        {
            // Clears any earlier "not authorized" text before the new node is shown.
            _mainWindow.View.MainPanelView.MessageText = null;

            if (value.Tag is CardCfg)
            {
                SetTitle(Properties.Resources.CardCfg);

                if (IsCardCfgAuthorized())
                {
                    _mainWindow.View.MainPanelView.View = _cardCfgView;
                    _cardCfgView.CurrentNodeView = value;
                }
                else
                {
                    // On failure the panel is emptied and the message shown, and the node still
                    // becomes the current selection below.
                    _mainWindow.View.MainPanelView.MessageText = Properties.Resources.NotAuthorizedToViewThisPage;
                    _mainWindow.View.MainPanelView.View = null;
                }
            }
            else if (value.Tag is ProjectContent)
            {
                SetTitle(Properties.Resources.TempWhiteList);

                _mainWindow.View.MainPanelView.View = _whiteListView;
                _whiteListView.CurrentNodeView = value;
            }
            else if (value.Tag is LockNode)
            {
                SetTitle(Properties.Resources.Lock);

                _mainWindow.View.MainPanelView.View = _lockView;
                _lockView.CurrentNodeView = value;
            }
            else if (Equals(value.Tag, LocksTag))
            {
                SetTitle(Properties.Resources.Locks);

                _mainWindow.View.MainPanelView.View = _locksView;
                _locksView.CurrentNodeView = value;
            }
            else
            {
                // Gateways and routers have no detail view.
                EmptySelection();
            }

            _selectedTreeNodeView = value;
        }

        /// <summary>
        /// The prompt appears only while a page password is stored and has not yet been accepted;
        /// once accepted, later selections of card configurations skip it. The entry is turned into
        /// a 16-byte key and compared byte by byte with the stored one; a cancelled dialog counts
        /// as a failure.
        /// </summary>
        private bool IsCardCfgAuthorized()
        {
            ProjectContent content = _mainWindow.View.Project != null ? _mainWindow.View.Project.Content : null;
            if (content == null || content.Apwd == null || content.IsApwdOk) return true;

            System.Security.SecureString pwd = _mainWindow.View.PromptForPassword();
            content.IsApwdOk = pwd != null && Encryptor.CreateKey(Utilities.ConvertToString(pwd), 16).SequenceEqual(content.Apwd);
            return content.IsApwdOk;
        }

        private void SetTitle(string page)
        {
            _mainWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(),
                _mainWindow.View.Project != null
                    ? string.Format("{0} ({1})", _mainWindow.View.Project.Title, page)
                    : page);
        }

        private void EmptySelection()
        {
            _mainWindow.Title = Utilities.GetAssemblyTitle();
            _mainWindow.View.MainPanelView.View = null;
            _cardCfgView.CurrentNodeView = null;
            _whiteListView.CurrentNodeView = null;
            _locksView.CurrentNodeView = null;
            _lockView.CurrentNodeView = null;
            _selectedTreeNodeView = null;
        }

        /// <summary>
        /// With clear, the whole tree is rebuilt from the project; without it, only the bold state
        /// and lock icons of existing nodes are updated, so nodes added or removed since the last
        /// rebuild are not shown.
        /// </summary>
        public void Refresh(bool clear)
        {
            Project project = _mainWindow.View.Project;

            // The locks branch is hidden for project templates and shown otherwise, including when
            // no project is loaded.
            _locksTreeNodeView.IsVisible = project == null || !project.IsProjectTemplate;

            if (clear)
            {
                // Clears the selection before the nodes are removed, so the detail views drop
                // nodes that are about to vanish.
                EmptySelection();

                Items.Clear();
                _locksTreeNodeView.Children.Clear();

                if (project != null)
                {
                    foreach (CardCfg item in project.Content.CardCfgs)
                    {
                        Items.Add(new TreeNodeViewModel { ImageUri = Names.CardImageUri, Text = Properties.Resources.CardCfgItem, Tag = item });
                    }

                    Items.Add(new TreeNodeViewModel { ImageUri = Names.WhiteListImageUri, Text = Properties.Resources.TempWhiteListItem, Tag = project.Content });

                    foreach (CenNode cenNode in project.Content.CenNodes)
                    {
                        TreeNodeViewModel cenNodeTreeNodeView = new TreeNodeViewModel
                        {
                            ImageUri = Names.DefaultImageUri,
                            Text = string.Format(cenNode.IsGateway ? Properties.Resources.GatewayNodeItem : Properties.Resources.RouterNodeItem, cenNode.Name),
                            Tag = cenNode
                        };
                        _locksTreeNodeView.Children.Add(cenNodeTreeNodeView);

                        foreach (LockNode lockNode in cenNode.LockNodes)
                        {
                            cenNodeTreeNodeView.Children.Add(new TreeNodeViewModel
                            {
                                Text = string.Format(Properties.Resources.LockItem, lockNode.Name),
                                Tag = lockNode
                            });
                        }
                    }

                    Items.Add(_locksTreeNodeView);
                }
            }

            // Bold marks what is modified since the last save; lock nodes also get their state icon.
            foreach (TreeNodeViewModel treeView in TreeNodeViewModel.Descendants(Items))
            {
                CardCfg cardCfg = treeView.Tag as CardCfg;
                if (cardCfg != null) treeView.IsTextBold = cardCfg.IsModified;

                ProjectContent pc = treeView.Tag as ProjectContent;
                if (pc != null) treeView.IsTextBold = pc.WhiteListIsModified;

                CenNode cenNode = treeView.Tag as CenNode;
                if (cenNode != null) treeView.IsTextBold = cenNode.IsModified;

                LockNode lockNode = treeView.Tag as LockNode;
                if (lockNode != null)
                {
                    treeView.IsTextBold = lockNode.IsModified;
                    treeView.ImageUri = GetLockNodeStateImageUri(lockNode);
                }
            }

            _locksTreeNodeView.IsTextBold = project != null && project.Content.IsGeneralLockConfigModified;
        }

        /// <summary>
        /// The node's own state (removed, not connected, new in the manager) comes first, then the
        /// lock's: programming error, battery warning, programmed, not programmed.
        /// </summary>
        internal string GetLockNodeStateImageUri(LockNode lockNode)
        {
            switch (lockNode.State)
            {
                case LockNode.DeletedState:
                    return Names.LockNodeNetDeletedImageUri;
                case LockNode.ErrorState:
                case LockNode.NewWithErrorState:
                    return Names.LockNodeNetErrorImageUri;
                case LockNode.NewState:
                    return Names.LockNodeNetNewImageUri;
            }

            if (lockNode.Lock.State == Lock.ErrorState) return Names.LockNodePrgErrorImageUri;
            if (lockNode.Lock.HasBatteryWarning) return Names.LockNodeBatteryWarningImageUri;
            if (lockNode.Lock.State == Lock.ProgammedState) return Names.LockNodePrgOkImageUri;
            if (lockNode.Lock.State == Lock.DefaultState) return Names.LockNodeImageUri;

            return Names.LockNodeUnknownImageUri;
        }

        /// <summary>
        /// The text for the same state, in the same order as the icon.
        /// </summary>
        internal string GetLockNodeState(LockNode lockNode)
        {
            switch (lockNode.State)
            {
                case LockNode.DeletedState:
                    return Properties.Resources.RemovedWnm;
                case LockNode.ErrorState:
                case LockNode.NewWithErrorState:
                    return Properties.Resources.ErrorWnm;
                case LockNode.NewState:
                    return Properties.Resources.NewWnm;
            }

            if (lockNode.Lock.State == Lock.ErrorState) return Properties.Resources.ProgrammingError;
            if (lockNode.Lock.HasBatteryWarning) return Properties.Resources.BatteryWarning;
            if (lockNode.Lock.State == Lock.ProgammedState) return Properties.Resources.Ok;
            if (lockNode.Lock.State == Lock.DefaultState) return Properties.Resources.NotProgrammed;

            return Properties.Resources.Unknown;
        }

        public void SelectLocksNode()
        {
            _locksTreeNodeView.IsSelected = true;
        }

        /// <summary>
        /// Only the selected lock node can be dragged.
        /// </summary>
        public bool CanMoveNode()
        {
            return _selectedTreeNodeView != null && _selectedTreeNodeView.Tag is LockNode;
        }

        /// <summary>
        /// A lock node can be dropped on any gateway or router but its own.
        /// </summary>
        public bool CanMoveNodeTo(TreeNodeViewModel value)
        {
            CenNode cenNode = value != null ? value.Tag as CenNode : null;
            return cenNode != null && CanMoveNode() && !cenNode.LockNodes.Contains((LockNode)_selectedTreeNodeView.Tag);
        }

        /// <summary>
        /// Asks which locks of the dragged lock's gateway or router go to which other one (the drop
        /// target first chosen), moves them, marks them and the project modified and rebuilds the
        /// tree with the dragged lock selected.
        /// </summary>
        public void MoveNodeTo(TreeNodeViewModel value)
        {
            LockNode lockNode = (LockNode)_selectedTreeNodeView.Tag;
            List<CenNode> cenNodes = _mainWindow.View.Project.Content.CenNodes;
            CenNode source = cenNodes.First(x => x.LockNodes.Contains(lockNode));
            List<CenNode> targets = cenNodes.Where(x => x != source).ToList();

            DialogWindowModel dialogWindow = new DialogWindowModel();
            MoveNodeViewModel moveNodeView = new MoveNodeViewModel(dialogWindow);
            targets.ForEach(x => moveNodeView.Items.Add(string.Format(x.IsGateway ? Properties.Resources.GatewayNodeItem : Properties.Resources.RouterNodeItem, x.Name)));
            moveNodeView.SelectedItemIndex = targets.IndexOf((CenNode)value.Tag);
            foreach (LockNode x in source.LockNodes)
            {
                MoveNodeItem item = new MoveNodeItem { Text = string.Format(Properties.Resources.LockItem, x.Name), LockNode = x, IsSelected = x == lockNode };
                // Ticking a lock enables or disables the move button.
                item.PropertyChanged += (sender, args) => moveNodeView.RefreshCommands();
                moveNodeView.Nodes.Add(item);
            }

            if (dialogWindow.Show() != true) return;

            CenNode target = targets[moveNodeView.SelectedItemIndex];
            foreach (MoveNodeItem item in moveNodeView.Nodes.Where(x => x.IsSelected))
            {
                Logger.Log.Write(Verbosity.Info, "Move LockNode={{ {0} }} to CenNode={{ {1} }}", item.LockNode, target);
                source.LockNodes.Remove(item.LockNode);
                target.LockNodes.Add(item.LockNode);
                item.LockNode.IsModified = true;
            }

            source.IsModified = true;
            target.IsModified = true;
            _mainWindow.View.Project.Content.IsModified = true;
            _mainWindow.View.Project.IsModified = true;
            _mainWindow.View.RefreshCommands();

            Refresh(true);
            TreeNodeViewModel.Descendants(Items).First(x => x.Tag == lockNode).IsSelected = true;
        }

        #endregion
    }
}
