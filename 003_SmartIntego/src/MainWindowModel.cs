namespace SmartIntego
{
    public sealed class MainWindowModel : WindowModelBase
    {
        public MainWindowModel()
        {
            Title = Utilities.GetAssemblyTitle() + " V" + Utilities.GetAssemblyVersion();
            Width = 1024;
            Height = 768;

            View = new MainViewModel(this);
            // The window is bound before View is set, so tell it.
            OnPropertyChanged("View");
        }

        public MainViewModel View { get; private set; }

        internal object GetWindow()
        {
            return WindowProxy.Source;
        }
    }
}
