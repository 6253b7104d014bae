/*
 * Code-behind for the about view: besides loading its XAML, it opens a hyperlink's target outside
 * the application. It marks the navigation request handled, and logs any failure to start as a
 * warning instead of letting it escape.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace VelviRio
{
    public partial class AboutView : UserControl
    {
        #region Public Constructors

        public AboutView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Requests with no URI or an empty original string are left unhandled and pass on
            // unchanged.
            if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.OriginalString))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                }
                catch (Exception exception)
                {
                    // Ignore, but trace
                    Logger.Log.Write(Verbosity.Warning, exception.ToString());
                }

                e.Handled = true;
            }
        }

        #endregion
    }
}
