using System.Windows;

namespace Framework.Views
{
    /// <summary>
    /// Shows the licence window modally, one at a time, and closes the one it showed.
    /// </summary>
    class LicenseWindowFactory
    {
        LicenseWindow? window;

        public void ShowDialog( LicenseViewModel viewModel, object? ownerWindow )
        {
            window = new LicenseWindow { DataContext = viewModel };
            if( ownerWindow is Window owner ) window.Owner = owner;
            window.ShowDialog();
            window = null;
        }

        public void Close()
        {
            window?.Close();
        }
    }
}
