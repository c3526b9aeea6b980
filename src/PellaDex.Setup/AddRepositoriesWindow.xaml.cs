/*
 * Binds the window to its view model and closes the window as soon as the view model raises
 * CopyCompleted.
 */
using System.Windows;
using PellaDex.Setup.ViewModels;

namespace PellaDex.Setup.App
{
    public partial class AddRepositoriesWindow : Window
    {
        public AddRepositoriesWindow(AddRepositoriesViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.CopyCompleted += (_, _) => Close();
        }
    }
}
