/*
 * Only loads the panel's XAML-declared content through InitializeComponent, with no other logic.
 */
using System.Windows.Controls;

namespace JalneLor.App.Views
{
    public partial class StonePanel : UserControl
    {
        public StonePanel()
        {
            InitializeComponent();
        }
    }
}
