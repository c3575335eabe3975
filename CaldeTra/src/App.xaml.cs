using System.Windows;

namespace CaldeTra;

public partial class App : Application
{
}
