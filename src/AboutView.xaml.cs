using System.Windows.Controls;

namespace WelleNia
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            // Loads the XAML layout; named elements are unusable before this call.
            InitializeComponent();
        }
    }
}
