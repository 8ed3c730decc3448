using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace kaspi_listener_app
{
    /// <summary>
    /// Watches the payment notifications mirrored from the phone (the Windows notification
    /// database or an OCR scan of the Phone Link window) and sends each incoming payment to the
    /// donation site as a donation. It holds no WPF type: the window subscribes to its events.
    /// </summary>
    public class KaspiListenerService
    {
        public event Action<string>? OnLog;
        public event Action<string, double, string>? OnPaymentCaptured;
        public event Action<bool>? OnStatusChanged;
        public event Action<bool, string>? OnNotificationAccessChanged;

        public string ServerUrl { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string DeviceUuid { get; set; } = string.Empty;
        public string DeviceToken { get; set; } = string.Empty;
        public int PollIntervalSeconds { get; set; } = 2;
        public ListenerMode Mode { get; set; } = ListenerMode.SystemNotifications;
        public bool IsRunning { get; private set; }

        // A transfer reads "Перевод 5 000 ₸ от Айгерим К.": the amount in tenge, its thousands
        // grouped by spaces or no-break spaces, "," or "." before the decimals, then "от" and the
        // sender. A purchase ("Покупка 2 000 ₸ Magnum") has no "от" and does not match.
        private static readonly Regex PaymentPattern = new Regex(@"(?<amount>\d[\d\s]*(?:[.,]\d+)?)\s*₸\s+от\s+(?<sender>.+)", RegexOptions.Compiled);

        private readonly HttpClient _httpClient = new HttpClient();
        private CancellationTokenSource? _pollCancellation;
        // Null until the first poll after Start has read the database: rows up to this Id are
        // the ones already there and are never sent.
        private long? _lastNotificationId;
        private bool _notificationAccessLost;
        // Null until the first OCR scan after Start: the lines on screen then are not sent.
        private HashSet<string>? _handledScreenLines;
        private string? _lastOcrProblem;

        private static string NotificationDatabasePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Notifications", "wpndatabase.db");

        private void Log(string message)
        {
            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        // --- Прослушивание ---

        public void Start()
        {
            if (IsRunning) return;

            IsRunning = true;
            _lastNotificationId = null;
            _handledScreenLines = null;
            _lastOcrProblem = null;
            _pollCancellation = new CancellationTokenSource();
            CancellationToken token = _pollCancellation.Token;
            Log("▶️ Прослушивание запущено.");
            OnStatusChanged?.Invoke(true);
            Task.Run(() => PollLoopAsync(token));
        }

        public void Stop()
        {
            if (!IsRunning) return;

            _pollCancellation?.Cancel();
            IsRunning = false;
            Log("⏹️ Прослушивание остановлено.");
            OnStatusChanged?.Invoke(false);
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The mode is read at each poll, so a change in the window applies at once.
                    if (Mode == ListenerMode.OcrPhoneLink)
                    {
                        await ScanPhoneLinkWindowAsync();
                    }
                    else
                    {
                        await PollNotificationDatabaseAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log($"⚠️ Ошибка опроса: {ex.Message}");
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(PollIntervalSeconds), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        // --- Режим: системные уведомления (wpndatabase.db) ---

        private static SqliteConnection OpenNotificationDatabase()
        {
            string path = NotificationDatabasePath;
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"База уведомлений не найдена: {path}");
            }
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString());
            connection.Open();
            return connection;
        }

        public bool CheckNotificationAccess(out string error)
        {
            try
            {
                using var connection = OpenNotificationDatabase();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM Notification";
                command.ExecuteScalar();
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private async Task PollNotificationDatabaseAsync()
        {
            var payloads = new List<string>();
            try
            {
                using var connection = OpenNotificationDatabase();
                using var command = connection.CreateCommand();
                if (_lastNotificationId == null)
                {
                    command.CommandText = "SELECT COALESCE(MAX(Id), 0) FROM Notification";
                    _lastNotificationId = Convert.ToInt64(command.ExecuteScalar());
                }
                else
                {
                    command.CommandText = "SELECT Id, Payload FROM Notification WHERE Type = $type AND Id > $lastId ORDER BY Id";
                    command.Parameters.AddWithValue("$type", "toast");
                    command.Parameters.AddWithValue("$lastId", _lastNotificationId.Value);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        _lastNotificationId = reader.GetInt64(0);
                        payloads.Add(Encoding.UTF8.GetString(reader.GetFieldValue<byte[]>(1)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported once; the listener keeps polling until reading works again.
                if (!_notificationAccessLost)
                {
                    _notificationAccessLost = true;
                    Log($"❌ Нет доступа к уведомлениям: {ex.Message}");
                    OnNotificationAccessChanged?.Invoke(false, ex.Message);
                }
                return;
            }

            if (_notificationAccessLost)
            {
                _notificationAccessLost = false;
                Log("✅ Доступ к уведомлениям восстановлен.");
                OnNotificationAccessChanged?.Invoke(true, string.Empty);
            }

            foreach (string payload in payloads)
            {
                await HandleToastAsync(payload);
            }
        }

        private async Task HandleToastAsync(string payload)
        {
            if (payload.IndexOf("kaspi", StringComparison.OrdinalIgnoreCase) < 0) return;

            List<string> texts;
            try
            {
                texts = XDocument.Parse(payload).Descendants("text").Select(text => text.Value).ToList();
            }
            catch (XmlException)
            {
                return;
            }

            foreach (string text in texts)
            {
                if (TryParsePayment(text, out string sender, out double amount))
                {
                    await ReportPaymentAsync(sender, amount, string.Join("\n", texts));
                    return;
                }
            }
        }

        private static bool TryParsePayment(string line, out string sender, out double amount)
        {
            Match match = PaymentPattern.Match(line);
            sender = match.Groups["sender"].Value.Trim();
            amount = 0;
            if (!match.Success) return false;

            string digits = Regex.Replace(match.Groups["amount"].Value, @"\s", string.Empty).Replace(',', '.');
            amount = double.Parse(digits, CultureInfo.InvariantCulture);
            return true;
        }

        private async Task ReportPaymentAsync(string sender, double amount, string message)
        {
            Log($"💰 Поступление: {amount:N2} ₸ от {sender}");
            OnPaymentCaptured?.Invoke(sender, amount, message);

            bool sent = await SendDonationAsync(sender, amount, message, false);
            Log(sent ? $"✅ Донат от {sender} отправлен на сайт." : $"❌ Донат от {sender} не отправлен.");
        }

        // --- Режим: OCR окна «Связь с телефоном» ---
        // Windows only: the user32, System.Drawing and WinRT types stay inside these methods, so
        // that the service still loads where they do not exist.

        private const uint PW_RENDERFULLCONTENT = 0x00000002;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        private async Task ScanPhoneLinkWindowAsync()
        {
            IntPtr window = FindWindow(null, "Связь с телефоном");
            if (window == IntPtr.Zero)
            {
                window = FindWindow(null, "Phone Link");
            }
            if (window == IntPtr.Zero)
            {
                ReportOcrProblem("🔍 Окно «Связь с телефоном» не найдено. Откройте его на экране.");
                return;
            }

            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("ru"))
                ?? Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
            {
                ReportOcrProblem("⚠️ Нет языка для распознавания текста (OCR). Установите русский язык в параметрах Windows.");
                return;
            }
            _lastOcrProblem = null;

            GetWindowRect(window, out RECT rect);
            using var capture = new MemoryStream();
            using (var bitmap = new System.Drawing.Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    IntPtr hdc = graphics.GetHdc();
                    PrintWindow(window, hdc, PW_RENDERFULLCONTENT);
                    graphics.ReleaseHdc(hdc);
                }
                bitmap.Save(capture, System.Drawing.Imaging.ImageFormat.Png);
            }
            capture.Position = 0;

            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(capture.AsRandomAccessStream());
            using var screen = await decoder.GetSoftwareBitmapAsync();
            var result = await engine.RecognizeAsync(screen);
            List<string> lines = result.Lines.Select(line => line.Text).ToList();

            if (_handledScreenLines == null)
            {
                _handledScreenLines = new HashSet<string>(lines);
                return;
            }

            foreach (string line in lines)
            {
                // The window shows the app's name on a line of its own, so the Kaspi word is not
                // asked for here.
                if (_handledScreenLines.Add(line) && TryParsePayment(line, out string sender, out double amount))
                {
                    await ReportPaymentAsync(sender, amount, line);
                }
            }
        }

        private void ReportOcrProblem(string problem)
        {
            if (problem == _lastOcrProblem) return;
            _lastOcrProblem = problem;
            Log(problem);
        }

        // --- Сайт: привязка устройства и донаты ---

        private async Task<bool> SendDonationAsync(string sender, double amount, string message, bool test)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DeviceToken);
                request.Content = JsonContent.Create(new
                {
                    username = Username,
                    device_uuid = DeviceUuid,
                    sender,
                    amount,
                    message,
                    test
                });
                using var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    Log($"❌ Сайт отклонил донат: HTTP {(int)response.StatusCode}");
                }
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log($"❌ Ошибка соединения с сайтом: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> TestServerConnectionAsync()
        {
            Log("📡 Отправка тестового доната...");
            bool success = await SendDonationAsync("Kaspi Listener", 1, "Тестовый донат", true);
            Log(success ? "✅ Тестовый донат принят сайтом." : "❌ Тестовый донат не принят.");
            return success;
        }

        public async Task<(bool success, string message, string uuid, string token)> LoginAsync(string password, string deviceName)
        {
            try
            {
                using var response = await _httpClient.PostAsJsonAsync($"{ServerUrl}/device/login", new
                {
                    username = Username,
                    password,
                    device_uuid = DeviceUuid,
                    device_name = deviceName
                });
                JsonElement answer = await response.Content.ReadFromJsonAsync<JsonElement>();
                if (!response.IsSuccessStatusCode)
                {
                    return (false, answer.GetProperty("error").GetString() ?? string.Empty, string.Empty, string.Empty);
                }
                return (true, string.Empty, answer.GetProperty("uuid").GetString() ?? string.Empty, answer.GetProperty("token").GetString() ?? string.Empty);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, string.Empty, string.Empty);
            }
        }

        public async Task<string> RequestDeviceLinkAsync(string deviceName)
        {
            try
            {
                using var response = await _httpClient.PostAsJsonAsync($"{ServerUrl}/device/request", new
                {
                    username = Username,
                    device_uuid = DeviceUuid,
                    device_name = deviceName
                });
                if (response.IsSuccessStatusCode)
                {
                    return "success";
                }
                JsonElement answer = await response.Content.ReadFromJsonAsync<JsonElement>();
                return answer.GetProperty("error").GetString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public async Task<(bool linked, string token)> CheckDeviceLinkAsync()
        {
            try
            {
                JsonElement answer = await _httpClient.GetFromJsonAsync<JsonElement>($"{ServerUrl}/device/status?uuid={Uri.EscapeDataString(DeviceUuid)}");
                bool linked = answer.GetProperty("linked").GetBoolean();
                return (linked, linked ? answer.GetProperty("token").GetString() ?? string.Empty : string.Empty);
            }
            catch (Exception)
            {
                return (false, string.Empty);
            }
        }
    }
}
