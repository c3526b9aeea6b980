using System;
using System.Windows;
using System.Windows.Controls;
using PellaDex.Setup.Models;
using PellaDex.Setup.ViewModels;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.App
{
    /// <summary>
    /// Hosts the setup wizard. Closing is blocked while setup is running.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly WizardViewModel _vm;

        public MainWindow(WizardViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            Closing += OnClosing;
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Blocks closing only while the progress page is the current page and still running;
            // other pages close freely.
            if (ReferenceEquals(_vm.Current, _vm.Progress) && _vm.Progress.IsRunning)
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    "Setup is still running. Use Cancel on this page to stop it.",
                    "PellaDex setup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// Code-behind for the WPF <see cref="UninstallWindow"/>.
    /// </summary>
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// Constructs the uninstall window with the given view model.
        /// </summary>
        /// <param name="vm">The uninstall view model.</param>
        public UninstallWindow(UninstallViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            Closing += (_, e) =>
            {
                // While busy, the close is cancelled silently, without a message.
                if (vm.IsBusy)
                {
                    e.Cancel = true;
                }
                else
                {
                    // Closing while idle asks the view model to skip optional cleanup.
                    vm.TrySkipOptionalCleanupOnClose();
                }
            };
        }
    }

    /// <summary>
    /// Hosts the dashboard.
    /// </summary>
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Constructs the dashboard window with the given view model.
        /// </summary>
        /// <param name="vm">The dashboard view model.</param>
        public DashboardWindow(DashboardViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }

    /// <summary>
    /// Attached property that keeps a <see cref="PasswordBox"/>'s Password
    /// value in sync with a view model property. PasswordBox.Password is not
    /// a dependency property, so binding to it directly is not possible.
    /// </summary>
    public static class PasswordBoxHelper
    {
        /// <summary>
        /// Two-way by default, so XAML bindings push typed text back to the view model without
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached(
                "Password", typeof(string), typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnPasswordChanged));

        /// <summary>
        /// Set while the box itself is pushing its text out, so OnPasswordChanged does not write
        /// the same text back into the box.
        /// </summary>
        private static readonly DependencyProperty UpdatingProperty =
            DependencyProperty.RegisterAttached(
                "Updating", typeof(bool), typeof(PasswordBoxHelper),
                new PropertyMetadata(false));

        static PasswordBoxHelper()
        {
            // A class handler fires for every PasswordBox in the process, so each one copies its
            // text into the attached property even without a binding.
            EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent,
                new RoutedEventHandler(OnBoxPasswordChanged));
        }

        /// <summary>
        /// Gets the current password value from a <see cref="PasswordBox"/>.
        /// </summary>
        /// <param name="d">The dependency object hosting the attached property.</param>
        /// <returns>The current password string.</returns>
        public static string GetPassword(DependencyObject d)
        {
            return (string)d.GetValue(PasswordProperty);
        }

        /// <summary>
        /// Sets the password value on a <see cref="PasswordBox"/>.
        /// </summary>
        /// <param name="d">The dependency object hosting the attached property.</param>
        /// <param name="value">The password string to set.</param>
        public static void SetPassword(DependencyObject d, string value)
        {
            d.SetValue(PasswordProperty, value);
        }

        // Invoked when the backing view-model property changes
        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Ignores targets that are not a PasswordBox, and the echo caused by
            // OnBoxPasswordChanged.
            if (!(d is PasswordBox box) || (bool)box.GetValue(UpdatingProperty))
            {
                return;
            }
            box.PasswordChanged -= OnBoxPasswordChanged;
            // A null from the view model becomes an empty box.
            box.Password = (string)e.NewValue ?? string.Empty;
            box.PasswordChanged += OnBoxPasswordChanged;
        }

        // Invoked when the PasswordBox's own content changes (user typing)
        private static void OnBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            // The flag brackets SetPassword so that OnPasswordChanged ignores the resulting
            // property change.
            box.SetValue(UpdatingProperty, true);
            SetPassword(box, box.Password);
            box.SetValue(UpdatingProperty, false);
        }
    }
}
