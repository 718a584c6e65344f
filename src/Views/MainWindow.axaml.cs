using Avalonia.Controls;

namespace LCleanerGUI.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
