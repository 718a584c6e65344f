/*
 * Avalonia user control whose constructor builds the layout defined in its markup.
 */
namespace LCleanerGUI.Views;

public partial class SystemInfoView : Avalonia.Controls.UserControl
{
    public SystemInfoView()
    {
        InitializeComponent();
    }
}
