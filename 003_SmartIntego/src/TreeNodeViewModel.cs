using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SmartIntego
{
    /// <summary>
    /// A node of the tree views: its text, icon and the view model or model it stands for (Tag).
    /// IsSelected is bound two-way to the tree item, so setting it selects the node.
    /// </summary>
    public class TreeNodeViewModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<TreeNodeViewModel> _children = new ObservableCollection<TreeNodeViewModel>();
        private string _imageUri;
        private string _text;
        private bool _isSelected;
        private bool _isTextBold;
        private bool _isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<TreeNodeViewModel> Children
        {
            get { return _children; }
        }

        public object Tag { get; set; }

        public string ImageUri
        {
            get { return _imageUri; }
            set { SetField(ref _imageUri, value, "ImageUri"); }
        }

        public string Text
        {
            get { return _text; }
            set { SetField(ref _text, value, "Text"); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetField(ref _isSelected, value, "IsSelected"); }
        }

        public bool IsTextBold
        {
            get { return _isTextBold; }
            set { SetField(ref _isTextBold, value, "IsTextBold"); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetField(ref _isVisible, value, "IsVisible"); }
        }

        /// <summary>
        /// The given nodes and all their descendants, in tree order (each node before its children).
        /// </summary>
        public static IEnumerable<TreeNodeViewModel> Descendants(IEnumerable<TreeNodeViewModel> items)
        {
            foreach (TreeNodeViewModel item in items)
            {
                yield return item;

                foreach (TreeNodeViewModel descendant in Descendants(item.Children))
                {
                    yield return descendant;
                }
            }
        }

        private void SetField<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
    }

    public static class TreeNodeViewModelExtensions
    {
        /// <summary>
        /// The nodes and all their descendants, in tree order.
        /// </summary>
        public static IEnumerable<TreeNodeViewModel> Descendants(this IEnumerable<TreeNodeViewModel> items)
        {
            return TreeNodeViewModel.Descendants(items);
        }
    }
}
