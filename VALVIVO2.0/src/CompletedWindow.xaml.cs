using System.Windows;

namespace VALVIVO2._0
{
    public partial class CompletedWindow : Window
    {
        public CompletedWindow()
        {
            InitializeComponent();
        }
    }
}
