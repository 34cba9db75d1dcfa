/*
 * History screen user control whose code-behind only initializes its markup.
 */
using System.Windows.Controls;
using ControleTechniqueSMS.ViewModels;

namespace ControleTechniqueSMS.Views
{
    public partial class HistoriqueView : UserControl
    {
        public HistoriqueView()
        {
            InitializeComponent();
        }
    }
}
