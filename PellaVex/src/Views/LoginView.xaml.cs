using System.Windows;
using System.Windows.Controls;
using PellaVex.ViewModels;

namespace PellaVex.Views
{
    public partial class LoginView : UserControl
    {
        // Guard against the two boxes bouncing setter calls between themselves.
        private bool _syncingPassword;

        public LoginView()
        {
            InitializeComponent();
            // The PasswordBox isn't bound; clear it whenever a new view model is bound so a
            // previous cashier's password doesn't refill when someone signs back in.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Clearing the box raises PasswordChanged, which also clears the plain TextBox and,
            // when the new context is a LoginViewModel, its Password.
            PasswordBox.Password = string.Empty;
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The view model is updated on every change, including changes echoed from the plain
            // TextBox.
            if (DataContext is LoginViewModel vm)
                vm.Password = PasswordBox.Password;
            if (!_syncingPassword)
            {
                // The flag stays set while the mirrored text is written, so OnPlainPasswordChanged
                // returns early instead of writing the password back.
                _syncingPassword = true;
                PasswordPlain.Text = PasswordBox.Password;
                _syncingPassword = false;
            }
        }

        // The shown-text TextBox mirrors the masked PasswordBox so both always hold what's being typed.
        private void OnPlainPasswordChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncingPassword)
                return;
            _syncingPassword = true;
            // This raises OnPasswordChanged, which pushes the value to the view model but skips
            // the write back because the flag is set.
            PasswordBox.Password = PasswordPlain.Text;
            _syncingPassword = false;
        }

        // The eye is a ToggleButton; its Checked/Unchecked events drive the swap.
        private void OnTogglePassword(object sender, RoutedEventArgs e)
        {
            bool shown = PasswordEye.IsChecked == true;
            PasswordPlain.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            PasswordBox.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
            if (shown)
            {
                PasswordPlain.Focus();
                // The caret is placed at the end so typing continues after the existing text.
                PasswordPlain.CaretIndex = PasswordPlain.Text.Length;
            }
            else
            {
                PasswordBox.Focus();
            }
        }
    }
}
