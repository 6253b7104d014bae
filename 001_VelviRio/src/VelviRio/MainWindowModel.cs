namespace VelviRio
{
	public sealed class MainWindowModel : WindowModelBase
	{
		public MainWindowModel()
		{
			this.Title = Utilities.GetAssemblyTitle() + " V" + Utilities.GetAssemblyVersion();
			this.Width = 1024;
			this.Height = 768;

			this.View = new MainViewModel(this);
			// The window is bound before View is set, so tell it.
			this.OnPropertyChanged("View");
		}

		/// <summary>
		/// Set once, in the constructor.
		/// </summary>
		public MainViewModel View { get; private set; }

		internal object GetWindow()
		{
			// The window object behind the proxy.
			return this.WindowProxy.Source;
		}
	}
}
