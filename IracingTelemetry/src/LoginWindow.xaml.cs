using System.Windows;
using System.Windows.Input;
using IracingTelemetry.Services;

namespace IracingTelemetry
{
    // Окно ввода лицензионного ключа (промокода).
    public partial class LoginWindow : Window
    {
        private readonly LicenseManager _license;

        public LoginWindow(LicenseManager license)
        {
            _license = license;
            InitializeComponent();

            // Если пробный период уже истёк - меняем формулировку заголовка
            // и подзаголовка, чтобы видно было, ПОЧЕМУ нужен ключ именно сейчас.
            if (license.Status == LicenseStatus.Expired)
            {
                Heading.Text = "Срок доступа истёк";
                Subtitle.Text = "Пробный период (3 дня) закончился. Введите новый промокод для продолжения.";
            }

            // Focus is set on Loaded, because the box cannot take focus before the window is
            // shown.
            Loaded += (_, _) => CodeBox.Focus();
        }

        // Нажатие кнопки "Активировать" - проверяем промокод и закрываемся только при успехе.
        private void Activate_Click(object sender, RoutedEventArgs e) => TryActivate();

        // Enter в поле ввода = то же самое, что нажатие кнопки.
        private void Code_KeyDown(object sender, KeyEventArgs e)
        {
            // A single-line TextBox does not handle Enter itself, so it reaches this handler.
            if (e.Key == Key.Enter)
                TryActivate();
        }

        // Проверяет, активен ли введённый ключ, и закрывает окно с DialogResult = true
        // или показывает ошибку.
        private void TryActivate()
        {
            // Trim makes a code of only spaces count as empty.
            var code = CodeBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                ShowError("Введите промокод.");
                return;
            }
            if (!_license.Activate(code))
            {
                ShowError("Неверный промокод.");
                return;
            }
            // Проверяем СРАЗУ, а не полагаемся на сам факт "валиден": код мог уже истечь.
            if (_license.Check() == LicenseStatus.Active)
            {
                // DialogResult can only be set when the window was opened with ShowDialog,
                // otherwise WPF throws, so callers must show it modally.
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError("Срок действия этого кода истёк. Нужен новый.");
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// WindowStyle None removes the system title bar, so dragging is done here. DragMove throws
        /// unless the left button is down, hence the check.
        /// </summary>
        private void Title_Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        /// <summary>
        /// False tells the caller that the user cancelled without activating.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
