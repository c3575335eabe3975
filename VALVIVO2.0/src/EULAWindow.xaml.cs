using System.Windows;

namespace VALVIVO2._0
{
    public partial class EULAWindow : Window
    {
        public EULAWindow()
        {
            InitializeComponent();
        }
    }
}
