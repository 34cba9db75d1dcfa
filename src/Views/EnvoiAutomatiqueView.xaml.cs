/*
 * User control for the automatic sending screen; its code-behind only loads the markup.
 */
using System.Windows.Controls;

namespace ControleTechniqueSMS.Views
{
    public partial class EnvoiAutomatiqueView : UserControl
    {
        public EnvoiAutomatiqueView()
        {
            InitializeComponent();
        }
    }
}
