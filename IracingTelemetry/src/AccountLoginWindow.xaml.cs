/*
 * Shows a modal login and registration dialog on top of ApiClient. The tab buttons call SetMode,
 * which flips _register and relabels and recolors the form. Submit_Click validates the input; in
 * register mode it calls RegisterAsync first, and then it always calls LoginAsync with the same
 * email and password. Only a successful login closes the window with DialogResult true; the close
 * button reports false to the caller of ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IracingTelemetry.Services;

namespace IracingTelemetry
{
    public partial class AccountLoginWindow : Window
    {
        private readonly ApiClient _api;
        /// <summary>
        /// False means login mode and true means register mode. Only SetMode changes it, and
        /// Submit_Click reads it to pick both the validation rules and the API calls.
        /// </summary>
        private bool _register;

        // прямые цвета — без зависимости от DynamicResource в code-behind
        private static readonly Brush On   = new SolidColorBrush(Color.FromRgb(0x17, 0x1B, 0x21));
        /// <summary>
        /// TxOn is the text color of the selected tab and TxOff of the other one; On is the
        /// selected tab's background, while the unselected tab gets Transparent.
        /// </summary>
        private static readonly Brush TxOn  = new SolidColorBrush(Color.FromRgb(0xE6, 0xE9, 0xEE));
        private static readonly Brush TxOff = new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0xA0));

        public AccountLoginWindow(ApiClient api)
        {
            _api = api;
            InitializeComponent();
            // Focus is set once the window has loaded, so typing starts in the email box.
            Loaded += (_, _) => Email.Focus();
        }

        private void TabLogin_Click(object sender, RoutedEventArgs e) => SetMode(false);
        private void TabReg_Click(object sender, RoutedEventArgs e) => SetMode(true);

        private void SetMode(bool register)
        {
            _register = register;
            Heading.Text = register ? "Регистрация в Delta" : "Вход в Delta";
            NameRow.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            SubmitButton.Content = register ? "Создать аккаунт" : "Войти";
            // Hides any error left over from the other mode.
            ErrorText.Visibility = Visibility.Collapsed;
            TabLogin.Background = register ? Brushes.Transparent : On;
            TabLogin.Foreground = register ? TxOff : TxOn;
            TabReg.Background = register ? On : Brushes.Transparent;
            TabReg.Foreground = register ? TxOn : TxOff;
        }
        /// <summary>
        /// Enter in the password box submits, but only while the button is enabled, so a second
        /// request is not started while one is still awaited.
        /// </summary>
        private void Pass_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && SubmitButton.IsEnabled) Submit_Click(sender, e); }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            string email = Email.Text.Trim();
            string pass = Pass.Password;
            // The email is trimmed but the password is not, so spaces count toward the password's
            // length.
            if (email.Length == 0 || pass.Length == 0) { ShowError("Введите email и пароль."); return; }
            if (_register && pass.Length < 8) { ShowError("Пароль минимум 8 символов."); return; }
            // The length and domain rules apply only to registration; a login accepts any address.
            if (_register && !IsRussianEmail(email))
            { ShowError("Регистрация возможна только с российской почтой (.ru, .su, .рф)."); return; }

            // The button stays disabled across the awaits and is re-enabled on every path that
            // returns with an error.
            SubmitButton.IsEnabled = false;
            string? error;
            if (_register)
            {
                string name = PilotName.Text.Trim();
                error = await _api.RegisterAsync(email, pass, name.Length > 0 ? name : email.Split('@')[0]);
                if (error != null) { ShowError(error); SubmitButton.IsEnabled = true; return; }
            }
            // The error strings come from ApiClient and are shown unchanged; null means success.
            error = await _api.LoginAsync(email, pass);
            SubmitButton.IsEnabled = true;
            if (error != null) { ShowError(error); return; }

            DialogResult = true;
            Close();
        }

        private void ShowError(string msg) { ErrorText.Text = msg; ErrorText.Visibility = Visibility.Visible; }

        private void Title_Drag(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        /// <summary>
        /// Reports false, which the caller treats as a cancelled login.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>Только российские зоны: .ru, .su, .рф (в т.ч. xn--p1ai для кириллического домена).</summary>
        private static bool IsRussianEmail(string email)
        {
            int at = email.LastIndexOf('@');
            if (at < 0) return false;
            string domain = email[(at + 1)..].ToLowerInvariant();
            return domain.EndsWith(".ru") || domain.EndsWith(".su")
                || domain.EndsWith(".рф") || domain.EndsWith(".xn--p1ai");
        }
    }
}
