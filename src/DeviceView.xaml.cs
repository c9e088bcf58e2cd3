using System.Windows.Controls;

namespace WelleNia
{
    /// <summary>
    /// Interaction logic for DeviceView.xaml
    /// </summary>
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            // Builds the XAML content; child elements exist only after this.
            InitializeComponent();
        }
    }
}
