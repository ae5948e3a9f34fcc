using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Framework.Views
{
    /// <summary>
    /// The licence, telemetry and about pages, bound to a LicenseViewModel.
    /// </summary>
    partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Shows a part only while the bound screen is the one named by the converter parameter.
    /// </summary>
    class ScreenVisibilityConverter : IValueConverter
    {
        public object Convert( object? value, Type targetType, object? parameter, CultureInfo culture ) =>
            value?.ToString() == parameter as string ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack( object? value, Type targetType, object? parameter, CultureInfo culture ) =>
            throw new NotSupportedException();
    }
}
