using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;

namespace kaspi_listener_app
{
    /// <summary>
    /// Stored in settings as the names "SystemNotifications" and "OcrPhoneLink". ComboBox index 0
    /// and 1 map to these in that order.
    /// </summary>
    public enum ListenerMode
    {
        SystemNotifications,
        OcrPhoneLink
    }

    public partial class MainWindow : Window
    {
        private readonly KaspiListenerService _listenerService;
        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        private bool _isExplicitClose = false;
        private double _totalDonations = 0;
        private Timer? _linkPollTimer;

        public MainWindow()
        {
            InitializeComponent();

            // Инициализация сервиса
            _listenerService = new KaspiListenerService();
            _listenerService.OnLog += ListenerService_OnLog;
            _listenerService.OnPaymentCaptured += ListenerService_OnPaymentCaptured;
            _listenerService.OnStatusChanged += ListenerService_OnStatusChanged;
            _listenerService.OnNotificationAccessChanged += ListenerService_OnNotificationAccessChanged;

            // Инициализация путей для настроек
            InitializeSettingsPath();
            // Must run before the auto-start check below. StartListener refuses to start until
            // DeviceToken has been loaded from the file.
            LoadSettings();
            InitializeTrayIcon();

            // Проверка доступа к уведомлениям
            CheckAndDisplayNotificationAccess();

            // Обновление UI ползунка
            IntervalSlider.ValueChanged += IntervalSlider_ValueChanged;
            IntervalValueText.Text = $"{(int)IntervalSlider.Value} сек";

            // Автозапуск, если включен
            if (AutoStartCheckBox.IsChecked == true)
            {
                StartListener();
            }

            Log("💻 NORRIRA Kaspi Listener запущен.");
        }

        private string _settingsPath = string.Empty;

        private void InitializeSettingsPath()
        {
            // Settings live per user in %AppData%\KaspiListenerApp\settings.json. The folder is
            // created on first run so the file write does not fail.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KaspiListenerApp");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            _settingsPath = Path.Combine(folder, "settings.json");
        }

        private void InitializeTrayIcon()
        {
            try
            {
                // A failure here is only logged (see catch). The app keeps running without a tray
                // icon, and _notifyIcon may stay null.
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                _notifyIcon.Icon = System.Drawing.SystemIcons.Application; // Универсальная иконка
                _notifyIcon.Text = "NORRIRA - Kaspi Listener";
                _notifyIcon.Visible = true;

                _notifyIcon.DoubleClick += (s, e) =>
                {
                    RestoreWindow();
                };

                var contextMenu = new System.Windows.Forms.ContextMenuStrip();
                contextMenu.Items.Add("Открыть панель управления", null, (s, e) => RestoreWindow());
                contextMenu.Items.Add("-");
                contextMenu.Items.Add("Запустить", null, (s, e) => StartListener());
                contextMenu.Items.Add("Остановить", null, (s, e) => StopListener());
                contextMenu.Items.Add("-");
                contextMenu.Items.Add("Выйти", null, (s, e) => ExitApplication());

                _notifyIcon.ContextMenuStrip = contextMenu;
            }
            catch (Exception ex)
            {
                Log($"⚠️ Ошибка инициализации значка трея: {ex.Message}");
            }
        }

        private void RestoreWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        private void ExitApplication()
        {
            _isExplicitClose = true;
            // The service is stopped before Shutdown so no capture or send is left running as the
            // app exits.
            _listenerService.Stop();
            // Null when tray setup failed. Hiding the icon before Dispose removes it from the tray
            // right away.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            Application.Current.Shutdown();
        }

        // Перехват закрытия окна (полный выход из приложения)
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing the window exits the whole app rather than hiding to the tray. The flag
            // stops a second pass: Shutdown closes this window again and re-enters OnClosing, and
            // by then _isExplicitClose is already true.
            if (!_isExplicitClose)
            {
                ExitApplication();
            }
            base.OnClosing(e);
        }

        // --- Методы логирования ---

        private void Log(string message)
        {
            // Safe to call from any thread, because the text is appended through the Dispatcher.
            // This also lets it run before the window has finished loading.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string formatted = $"[{DateTime.Now:HH:mm:ss}] {message}";
                LogConsole.AppendText(formatted + "\n");
                LogConsole.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Service messages are shown as given, without the time prefix that Log adds.
        /// </summary>
        private void ListenerService_OnLog(string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LogConsole.AppendText(message + "\n");
                LogConsole.ScrollToEnd();
            }));
        }

        private void ListenerService_OnPaymentCaptured(string sender, double amount, string msg)
        {
            // Обновляем счетчик в UI
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The sum is kept only in memory and starts at 0 on every launch. It is updated on
                // the UI thread, so events arriving from the service's threads never race on it.
                // N0 rounds for display, so 1500.6 shows as about "1 501" depending on the current
                // culture.
                _totalDonations += amount;
                TotalPaymentsText.Text = $"Итого получено: {_totalDonations:N0} ₸";
            }));
        }

        private void ListenerService_OnNotificationAccessChanged(bool hasAccess, string error)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (hasAccess)
                {
                    NotificationStatusText.Text = "✅ РАБОТАЕТ (Доступ получен)";
                    NotificationStatusText.Foreground = new SolidColorBrush(Colors.LightGreen);
                    GrantPermissionButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    NotificationStatusText.Text = "❌ НЕТ ДОСТУПА\n(Уведомления не считываются)";
                    NotificationStatusText.Foreground = new SolidColorBrush(Colors.OrangeRed);
                    GrantPermissionButton.Visibility = Visibility.Visible;
                }
            }));
        }

        private void CheckAndDisplayNotificationAccess()
        {
            bool hasAccess = _listenerService.CheckNotificationAccess(out string error);
            // Reuses the event handler so the startup check and service-raised changes share one
            // way of updating the UI.
            ListenerService_OnNotificationAccessChanged(hasAccess, error);
        }

        private void GrantPermissionButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Для работы программы необходим доступ к уведомлениям Windows.\n\n" +
                "1. Сейчас откроются параметры уведомлений Windows.\n" +
                "2. Убедитесь, что переключатель «Уведомления» включен.\n" +
                "3. Убедитесь, что приложение «Связь с телефоном» (Phone Link) или другое используемое вами приложение синхронизации (Intel Unison, Samsung Flow, KDE Connect) включено в списке отправителей и ему разрешено показывать уведомления.\n\n" +
                "После этого перезапустите проверку или запустите прослушивание.",
                "Инструкция по настройке доступа",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "ms-settings:notifications",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log($"⚠️ Не удалось открыть настройки уведомлений: {ex.Message}");
            }
        }

        // --- Обработка изменения статуса сервиса ---

        private void ListenerService_OnStatusChanged(bool running)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (running)
                {
                    StatusDot.Background = (SolidColorBrush)FindResource("SuccessBrush");
                    StatusText.Text = "АКТИВЕН (LISTENING)";
                    StatusDotGlow.Color = Colors.LightGreen;
                    
                    ToggleListenerButton.Content = "ОСТАНОВИТЬ";
                    ToggleListenerButton.Background = (SolidColorBrush)FindResource("DangerBrush");
                }
                else
                {
                    StatusDot.Background = (SolidColorBrush)FindResource("DangerBrush");
                    StatusText.Text = "ОСТАНОВЛЕН";
                    StatusDotGlow.Color = Colors.Red;

                    ToggleListenerButton.Content = "ЗАПУСТИТЬ";
                    ToggleListenerButton.Background = (SolidColorBrush)FindResource("KaspiRedBrush");
                }

                // Перепроверяем доступ к уведомлениям после смены статуса
                CheckAndDisplayNotificationAccess();
            }));
        }

        // --- Обработчики событий UI ---

        private void IntervalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Guard against the text block not existing yet when the value changes.
            if (IntervalValueText != null)
            {
                IntervalValueText.Text = $"{(int)e.NewValue} сек";
            }
        }

        private void ToggleListenerButton_Click(object sender, RoutedEventArgs e)
        {
            if (_listenerService.IsRunning)
            {
                StopListener();
            }
            else
            {
                StartListener();
            }
        }

        private void StartListener()
        {
            // Проверяем, привязано ли устройство к сайту
            if (string.IsNullOrEmpty(_listenerService.DeviceToken))
            {
                MessageBox.Show(
                    "Сначала необходимо привязать устройство к сайту!\n\nНажмите кнопку «Отправить запрос» и подтвердите на сайте.",
                    "Устройство не привязано",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The current field values are pushed into the service before starting, so edits take
            // effect even if "Save" was never pressed.
            _listenerService.ServerUrl = ServerUrlTextBox.Text;
            _listenerService.Username = UsernameTextBox.Text;
            // The slider snaps to whole seconds in the range 1–30, so the cast only drops a zero
            // fractional part.
            _listenerService.PollIntervalSeconds = (int)IntervalSlider.Value;
            _listenerService.Start();
        }

        private void StopListener()
        {
            _listenerService.Stop();
        }

        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // The test sends a test donation that needs the device token, so an unlinked device is
            // stopped here.
            if (string.IsNullOrEmpty(_listenerService.DeviceToken))
            {
                MessageBox.Show(
                    "Для отправки теста сначала привяжите устройство к сайту!\n\nВоспользуйтесь кнопкой «Отправить запрос».",
                    "Устройство не привязано",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Disabled for the duration of the call to prevent overlapping tests. It is re-enabled
            // after the result box is closed.
            TestConnectionButton.IsEnabled = false;
            _listenerService.ServerUrl = ServerUrlTextBox.Text;
            _listenerService.Username = UsernameTextBox.Text;

            bool success = await _listenerService.TestServerConnectionAsync();
            MessageBox.Show(
                success ? "Соединение установлено! Тестовый донат отправлен на сайт." : "Не удалось подключиться. Проверьте адрес сервера или токен устройства.",
                "Проверка соединения",
                MessageBoxButton.OK,
                success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            TestConnectionButton.IsEnabled = true;
        }

        private void ClearLogsButton_Click(object sender, RoutedEventArgs e)
        {
            LogConsole.Clear();
        }

        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The success message is shown only when the file was written; a failure is already logged.
            if (SaveSettings())
            {
                MessageBox.Show("Настройки успешно сохранены!", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // --- Сохранение и загрузка конфигурации ---

        private class AppSettings
        {
            /// <summary>
            /// These defaults apply to fresh settings and to any key absent from an older
            /// settings.json.
            /// </summary>
            public string ServerUrl { get; set; } = "https://kaz-donat.example/donate";
            public string Username { get; set; } = string.Empty;
            public string DeviceUuid { get; set; } = string.Empty;
            public string DeviceToken { get; set; } = string.Empty;
            public int PollInterval { get; set; } = 2;
            public bool AutoStartListener { get; set; }
            public string ListenerMode { get; set; } = "SystemNotifications";
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                    {
                        ServerUrlTextBox.Text = settings.ServerUrl;
                        UsernameTextBox.Text = settings.Username ?? string.Empty;
                        IntervalSlider.Value = settings.PollInterval;
                        AutoStartCheckBox.IsChecked = settings.AutoStartListener;
                        // Any value other than "OcrPhoneLink", including a missing or misspelled
                        // one, falls back to system notifications.
                        if (settings.ListenerMode == "OcrPhoneLink")
                        {
                            _listenerService.Mode = ListenerMode.OcrPhoneLink;
                            ModeComboBox.SelectedIndex = 1;
                        }
                        else
                        {
                            _listenerService.Mode = ListenerMode.SystemNotifications;
                            ModeComboBox.SelectedIndex = 0;
                        }

                        // A missing or empty UUID gets a new GUID. It is persisted right away
                        // (below) so the device keeps the same identity on the next launch.
                        _listenerService.DeviceUuid = string.IsNullOrEmpty(settings.DeviceUuid) ? Guid.NewGuid().ToString() : settings.DeviceUuid;
                        _listenerService.DeviceToken = settings.DeviceToken ?? string.Empty;

                        // Сохраняем, если UUID только был сгенерирован
                        if (string.IsNullOrEmpty(settings.DeviceUuid))
                        {
                            SaveSettings();
                        }
                    }
                }
                else
                {
                    _listenerService.DeviceUuid = Guid.NewGuid().ToString();
                    SaveSettings();
                }

                UpdateDeviceLinkStatusUI();
            }
            catch (Exception ex)
            {
                Log($"⚠️ Ошибка загрузки настроек: {ex.Message}");
            }
        }

        private bool SaveSettings()
        {
            try
            {
                var settings = new AppSettings
                {
                    ServerUrl = ServerUrlTextBox.Text,
                    Username = UsernameTextBox.Text,
                    DeviceUuid = _listenerService.DeviceUuid,
                    DeviceToken = _listenerService.DeviceToken,
                    PollInterval = (int)IntervalSlider.Value,
                    AutoStartListener = AutoStartCheckBox.IsChecked == true,
                    ListenerMode = ModeComboBox.SelectedIndex == 1 ? "OcrPhoneLink" : "SystemNotifications"
                };

                // Indented so the file stays readable and editable by hand.
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);

                // The saved values are also applied to the running service, so "Save" takes effect
                // without a restart.
                _listenerService.ServerUrl = settings.ServerUrl;
                _listenerService.Username = settings.Username;
                _listenerService.PollIntervalSeconds = settings.PollInterval;
                _listenerService.Mode = ModeComboBox.SelectedIndex == 1 ? ListenerMode.OcrPhoneLink : ListenerMode.SystemNotifications;
                return true;
            }
            catch (Exception ex)
            {
                Log($"⚠️ Ошибка сохранения настроек: {ex.Message}");
                return false;
            }
        }

        private void ModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent applies SelectedIndex="0" from
            // XAML. At that point the service field is still unassigned, so that early call is
            // ignored.
            if (_listenerService == null) return;
            if (ModeComboBox.SelectedIndex == 1)
            {
                _listenerService.Mode = ListenerMode.OcrPhoneLink;
                Log("⚙️ Выбран режим: OCR сканер окна «Связь с телефоном».");
            }
            else
            {
                _listenerService.Mode = ListenerMode.SystemNotifications;
                Log("⚙️ Выбран режим: Системные уведомления (wpndatabase.db).");
            }
        }

        private void UpdateDeviceLinkStatusUI()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!string.IsNullOrEmpty(_listenerService.DeviceToken))
                {
                    LinkStatusText.Text = "✅ Привязано (подключено к сайту)";
                    LinkStatusText.Foreground = new SolidColorBrush(Colors.LightGreen);
                    SendRequestButton.Content = "Отвязать устройство";
                    // When linked, the request button is stretched over both columns and the login
                    // button is hidden, so one wide "unlink" button remains.
                    Grid.SetColumn(SendRequestButton, 0);
                    Grid.SetColumnSpan(SendRequestButton, 2);
                    LoginButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LinkStatusText.Text = "❌ Не привязано — введите логин/пароль или отправьте запрос";
                    LinkStatusText.Foreground = new SolidColorBrush(Colors.OrangeRed);
                    SendRequestButton.Content = "Отправить запрос";
                    Grid.SetColumn(SendRequestButton, 1);
                    Grid.SetColumnSpan(SendRequestButton, 1);
                    LoginButton.Visibility = Visibility.Visible;
                }
            }));
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // When a token exists this button acts as "unlink": it drops the token, saves, and
            // returns without logging in. SendRequestButton_Click does the same, because in the
            // linked state only that button is visible.
            if (!string.IsNullOrEmpty(_listenerService.DeviceToken))
            {
                // Отвязка
                _listenerService.DeviceToken = string.Empty;
                SaveSettings();
                UpdateDeviceLinkStatusUI();
                Log("🔌 Устройство отвязано от сайта.");
                MessageBox.Show("Привязка успешно удалена!", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string username = UsernameTextBox.Text.Trim();
            string password = PasswordInputBox.Password;

            if (string.IsNullOrEmpty(username))
            {
                MessageBox.Show("Введите имя пользователя!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Введите пароль!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both link buttons are locked so a password login and a link request cannot run at
            // once.
            LoginButton.IsEnabled = false;
            SendRequestButton.IsEnabled = false;
            _listenerService.Username = username;
            _listenerService.ServerUrl = ServerUrlTextBox.Text;

            Log("🔗 Попытка входа с паролем...");
            // The device name includes the machine name, e.g. "Kaspi Listener (OFFICE-PC)", so it
            // can be recognised on the site.
            var (success, message, uuid, token) = await _listenerService.LoginAsync(password, $"Kaspi Listener ({Environment.MachineName})");

            if (success)
            {
                _listenerService.DeviceUuid = uuid;
                _listenerService.DeviceToken = token;
                SaveSettings();
                UpdateDeviceLinkStatusUI();
                Log("🎉 Устройство успешно привязано к сайту (через логин/пароль)!");
                MessageBox.Show("Устройство успешно привязано!", "Поздравляем!", MessageBoxButton.OK, MessageBoxImage.Information);
                // The password is cleared only after a successful link. On failure it stays in the
                // box so the user can retry.
                PasswordInputBox.Password = string.Empty;
            }
            else
            {
                Log($"❌ Вход не удался: {message}");
                MessageBox.Show($"Ошибка входа: {message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            LoginButton.IsEnabled = true;
            SendRequestButton.IsEnabled = true;
        }

        private async void SendRequestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_listenerService.DeviceToken))
            {
                // Отвязка
                _listenerService.DeviceToken = string.Empty;
                SaveSettings();
                UpdateDeviceLinkStatusUI();
                Log("🔌 Устройство отвязано от сайта.");
                MessageBox.Show("Привязка успешно удалена!", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string username = UsernameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(username))
            {
                MessageBox.Show("Для отправки запроса введите имя пользователя!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SendRequestButton.IsEnabled = false;
            _listenerService.Username = username;
            _listenerService.ServerUrl = ServerUrlTextBox.Text;

            Log("🔗 Отправка запроса на привязку к сайту...");
            string result = await _listenerService.RequestDeviceLinkAsync($"Kaspi Listener ({Environment.MachineName})");

            // Only the exact string "success" counts. Anything else is treated as an error text
            // and shown to the user.
            if (result == "success")
            {
                Log("✅ Запрос успешно отправлен. Ожидаем подтверждения на сайте...");
                LinkStatusText.Text = "⏳ Ожидание подтверждения... Перейдите на сайт и одобрите запрос.";
                LinkStatusText.Foreground = new SolidColorBrush(Colors.Orange);
                
                // Запускаем проверку каждые 5 секунд
                StartDeviceLinkPolling();
            }
            else
            {
                Log($"❌ Ошибка отправки запроса: {result}");
                MessageBox.Show($"Ошибка запроса на привязку: {result}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                SendRequestButton.IsEnabled = true;
            }
        }

        private void StartDeviceLinkPolling()
        {
            // Disposing any earlier timer first keeps a single poll loop alive when the request is
            // sent more than once.
            _linkPollTimer?.Dispose();
            // Runs on a thread-pool thread, first after 5 s and then 5 s after each answer (the timer
            // is one-shot and rearmed below, so slow checks never overlap), so anything
            // touching controls, including SaveSettings (it reads the text boxes), is marshalled
            // through the Dispatcher below. Polling goes on until the site reports the device as
            // linked and returns a non-empty token.
            _linkPollTimer = new Timer(async state =>
            {
                var (linked, token) = await _listenerService.CheckDeviceLinkAsync();
                // A "linked" answer with an empty token counts as not linked yet, so the next tick
                // asks again.
                if (linked && !string.IsNullOrEmpty(token))
                {
                    // Остановить таймер
                    _linkPollTimer?.Dispose();
                    // Cleared here so a later StartDeviceLinkPolling call doesn't dispose a timer
                    // that is already gone.
                    _linkPollTimer = null;

                    // Сохранить токен
                    _listenerService.DeviceToken = token;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SaveSettings();
                        UpdateDeviceLinkStatusUI();
                        SendRequestButton.IsEnabled = true;
                        Log("🎉 Устройство успешно привязано к сайту!");
                        MessageBox.Show("Устройство успешно привязано!", "Поздравляем!", MessageBoxButton.OK, MessageBoxImage.Information);
                    }));
                }
                else
                {
                    _linkPollTimer?.Change(TimeSpan.FromSeconds(5.0), Timeout.InfiniteTimeSpan);
                }
            }, null, TimeSpan.FromSeconds(5.0), Timeout.InfiniteTimeSpan);
        }
    }
}
