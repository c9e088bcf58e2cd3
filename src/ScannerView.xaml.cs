using System.Windows.Controls;

namespace WelleNia
{
    /// <summary>
    /// Interaction logic for ScannerView.xaml
    /// </summary>
    public partial class ScannerView : UserControl
    {
        public ScannerView()
        {
            // Loads the markup; named children are null before this runs.
            InitializeComponent();
        }
    }
}
