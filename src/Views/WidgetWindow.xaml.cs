using System.Windows;
using System.Windows.Input;

namespace CoolTools.Views;

/// <summary>
/// Small floating window that opens the main window. Once closed, App makes it anew from the tray.
/// </summary>
public partial class WidgetWindow : Window
{
    private const double EdgeMargin = 16;

    public WidgetWindow()
    {
        InitializeComponent();
        ResetPositionToDefault();
    }

    public void ResetPositionToDefault()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - EdgeMargin;
        Top = area.Bottom - Height - EdgeMargin;
    }

    // The buttons handle their own clicks, so a press anywhere else drags the widget.
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Open_Click(object sender, RoutedEventArgs e) => (Application.Current.MainWindow as MainWindow)?.ShowAndActivate();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
