/*
 * Main window code-behind that only loads its markup and binds a new MainViewModel as its data
 * context.
 */
using System.Windows;
using ControleTechniqueSMS.ViewModels;

namespace ControleTechniqueSMS
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }
    }
}
