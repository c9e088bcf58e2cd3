using System.Windows.Controls;

namespace WelleNia
{
    /// <summary>
    /// Interaction logic for ActionButton.xaml
    /// </summary>
    public partial class ActionButton : Button
    {
        public ActionButton()
        {
            // Loads the XAML markup; named elements exist only after this.
            InitializeComponent();
        }
    }
}
