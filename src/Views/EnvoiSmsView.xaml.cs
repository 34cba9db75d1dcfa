/*
 * User control for the manual SMS sending screen that just loads its markup.
 */
using System.Windows.Controls;

namespace ControleTechniqueSMS.Views
{
    public partial class EnvoiSmsView : UserControl
    {
        public EnvoiSmsView()
        {
            InitializeComponent();
        }
    }
}
