/*
 * Handles resource-dictionary events: closeAll hides the stored window's tb element and force-ends
 * processes named VALVIVO2.0.exe, while openAll shows the first application window again.
 */
using System.Diagnostics;
using System.Windows;

namespace VALVIVO2._0;

public partial class auxCommands : ResourceDictionary
{
    private static MainWindow window;
    public auxCommands()
    {
    }

    /// <summary>
    /// Stores w in the static field that closeAll reads; the parameterless constructor leaves that
    /// field unset.
    /// </summary>
    public auxCommands(MainWindow w)
    {
        auxCommands.window = w;
        InitializeComponent();
    }

    public void closeAll(object sender, RoutedEventArgs e){
        auxCommands.window.tb.Visibility = Visibility.Collapsed;

        Process taskkill = new Process();
        taskkill.StartInfo.FileName = "taskkill";
        taskkill.StartInfo.Arguments = "/F /IM VALVIVO2.0.exe";
        taskkill.Start();
    }

    public void openAll(object sender, RoutedEventArgs e){
        Application.Current.Windows[0].Show();
    }
}
