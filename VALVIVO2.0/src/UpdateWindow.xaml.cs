using System.Windows;
using System.Windows.Controls;

namespace VALVIVO2._0
{
    public partial class UpdateWindow : Window
    {
        public string Result { get; private set; }
        public int PostponeHours { get; private set; }

        public UpdateWindow()
        {
            InitializeComponent();
            // Selecting index 0 assumes the combo box already has items. An empty list leaves it
            // with no selection.
            PostponeComboBox.SelectedIndex = 0; // Default postpone option
            this.Topmost = true; // Ensure the window is always on top
        }

        private void ProceedButton_Click(object sender, RoutedEventArgs e)
        {
            Result = "Proceed";
            // Setting DialogResult closes a window opened with ShowDialog, so the caller's
            // ShowDialog returns true.
            this.DialogResult = true;
            this.Close();
        }

        private void PostponeButton_Click(object sender, RoutedEventArgs e)
        {
            Result = "Postpone";
            PostponeHours = (int)PostponeComboBox.SelectedItem;
            this.DialogResult = true;
            this.Close();
        }
    }
}
