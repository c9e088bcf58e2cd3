using System.Windows.Controls;

namespace WelleNia
{
    /// <summary>
    /// Interaction logic for TitleButton.xaml
    /// </summary>
    public partial class TitleButton : Button
    {
        public TitleButton()
        {
            // Applies the XAML template; must run first in the constructor.
            InitializeComponent();
        }
    }
}
