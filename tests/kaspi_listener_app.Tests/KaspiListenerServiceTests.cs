using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DonationSite;
using kaspi_listener_app;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Xunit;

namespace kaspi_listener_app.Tests
{
    // The tests of one class run one after another, which XDG_DATA_HOME (the LocalApplicationData
    // folder on Linux, where the service looks for wpndatabase.db) needs.
    public class KaspiListenerServiceTests : IAsyncLifetime
    {
        private readonly HttpClient _client = new HttpClient();
        private readonly string _dataHome = Directory.CreateTempSubdirectory("kaspi-listener-").FullName;
        private WebApplication _site = null!;
        private string _url = string.Empty;

        public async Task InitializeAsync()
        {
            _site = SiteApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--user", "alice:secret" });
            await _site.StartAsync();
            _url = _site.Urls.First() + "/donate";
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public async Task DisposeAsync()
        {
            await _site.DisposeAsync();
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dataHome, true);
        }

        private KaspiListenerService NewService(string username = "alice")
        {
            return new KaspiListenerService { ServerUrl = _url, Username = username, DeviceUuid = Guid.NewGuid().ToString() };
        }

        private async Task<KaspiListenerService> LinkedServiceAsync()
        {
            var service = NewService();
            var (success, _, uuid, token) = await service.LoginAsync("secret", "Kaspi Listener (TEST)");
            Assert.True(success);
            service.DeviceUuid = uuid;
            service.DeviceToken = token;
            return service;
        }

        private async Task<JsonElement[]> SiteDonationsAsync()
        {
            return (await _client.GetFromJsonAsync<JsonElement[]>($"{_url}/donations"))!;
        }

        private static async Task WaitUntilAsync(Func<Task<bool>> condition)
        {
            for (int i = 0; i < 150 && !await condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(await condition());
        }

        private string DatabasePath => Path.Combine(_dataHome, "Microsoft", "Windows", "Notifications", "wpndatabase.db");

        private static void AddToasts(string path, params (long id, string payload)[] toasts)
        {
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS Notification (Id INTEGER PRIMARY KEY, Type TEXT, Payload BLOB)";
            command.ExecuteNonQuery();
            foreach (var (id, payload) in toasts)
            {
                command.CommandText = "INSERT INTO Notification (Id, Type, Payload) VALUES ($id, 'toast', $payload)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$payload", Encoding.UTF8.GetBytes(payload));
                command.ExecuteNonQuery();
            }
        }

        // Made elsewhere and moved in whole, so that a poll never sees it half written.
        private void CreateNotificationDatabase(params (long id, string payload)[] toasts)
        {
            string draft = Path.Combine(_dataHome, "draft.db");
            AddToasts(draft, toasts);
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            File.Move(draft, DatabasePath);
        }

        private static string Toast(string app, string line)
        {
            return $"<toast><visual><binding template=\"ToastGeneric\"><text>{app}</text><text>{line}</text></binding></visual></toast>";
        }

        [Fact]
        public async Task Login_LinksWithRightPassword_AndReturnsSiteErrorForWrongOne()
        {
            var service = NewService();

            var (success, message, uuid, token) = await service.LoginAsync("secret", "Kaspi Listener (TEST)");
            Assert.True(success);
            Assert.Equal(string.Empty, message);
            Assert.Equal(service.DeviceUuid, uuid);
            Assert.NotEmpty(token);

            var wrong = await service.LoginAsync("guess", "Kaspi Listener (TEST)");
            Assert.Equal((false, "Неверное имя пользователя или пароль", "", ""), wrong);
        }

        [Fact]
        public async Task LinkRequest_WaitsForOwnersApproval_ThenGivesWorkingToken()
        {
            var service = NewService();

            Assert.Equal("success", await service.RequestDeviceLinkAsync("Kaspi Listener (TEST)"));
            Assert.Equal((false, ""), await service.CheckDeviceLinkAsync());
            var pending = await _client.GetFromJsonAsync<JsonElement[]>($"{_url}/device/pending");
            Assert.Contains(pending!, device => device.GetProperty("uuid").GetString() == service.DeviceUuid);

            (await _client.PostAsync($"{_url}/device/approve?uuid={service.DeviceUuid}", null)).EnsureSuccessStatusCode();
            var (linked, token) = await service.CheckDeviceLinkAsync();
            Assert.True(linked);
            service.DeviceToken = token;
            Assert.True(await service.TestServerConnectionAsync());

            Assert.Equal("Пользователь не найден", await NewService("bob").RequestDeviceLinkAsync("Kaspi Listener (TEST)"));
        }

        [Fact]
        public async Task TestDonation_IsTakenWithIssuedToken_AndRefusedWithAnother()
        {
            var service = await LinkedServiceAsync();

            Assert.True(await service.TestServerConnectionAsync());
            var donation = Assert.Single(await SiteDonationsAsync());
            Assert.True(donation.GetProperty("test").GetBoolean());
            Assert.Equal(service.DeviceUuid, donation.GetProperty("device_uuid").GetString());

            service.DeviceToken = "not-the-issued-token";
            Assert.False(await service.TestServerConnectionAsync());
            Assert.Single(await SiteDonationsAsync());
        }

        [Fact]
        public void NotificationAccess_NeedsReadableDatabase()
        {
            var service = NewService();

            Assert.False(service.CheckNotificationAccess(out string error));
            Assert.Contains("wpndatabase.db", error);

            CreateNotificationDatabase();
            Assert.True(service.CheckNotificationAccess(out error));
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public async Task Listening_SendsNewKaspiTransfers_AndSkipsOldRowsPurchasesAndOtherApps()
        {
            var service = await LinkedServiceAsync();
            service.PollIntervalSeconds = 1;
            var statuses = new ConcurrentQueue<bool>();
            var accessChanges = new ConcurrentQueue<(bool, string)>();
            var payments = new ConcurrentQueue<(string, double, string)>();
            service.OnStatusChanged += running => statuses.Enqueue(running);
            service.OnNotificationAccessChanged += (hasAccess, error) => accessChanges.Enqueue((hasAccess, error));
            service.OnPaymentCaptured += (sender, amount, message) => payments.Enqueue((sender, amount, message));

            // No database yet: the loss is reported once, and the listener keeps polling.
            service.Start();
            service.Start();
            await WaitUntilAsync(() => Task.FromResult(!accessChanges.IsEmpty));
            await Task.Delay(2500);
            Assert.False(Assert.Single(accessChanges).Item1);

            CreateNotificationDatabase((1, Toast("Kaspi.kz", "Перевод 700 ₸ от Старый Д.")));
            await WaitUntilAsync(() => Task.FromResult(accessChanges.Count == 2));
            Assert.Equal((true, ""), accessChanges.Last());

            AddToasts(DatabasePath,
                (2, Toast("Kaspi.kz", "Покупка 2 000 ₸ Magnum")),
                (3, Toast("Halyk", "Перевод 300 ₸ от Бот")),
                (4, Toast("KASPI.KZ", "Перевод 1\u00A0500,50 ₸ от Айгерим К.")));
            await WaitUntilAsync(async () => (await SiteDonationsAsync()).Length > 0);
            service.Stop();

            Assert.Equal(new[] { true, false }, statuses);
            Assert.False(service.IsRunning);
            Assert.Equal(("Айгерим К.", 1500.5, "KASPI.KZ\nПеревод 1\u00A0500,50 ₸ от Айгерим К."), Assert.Single(payments));
            var donation = Assert.Single(await SiteDonationsAsync());
            Assert.Equal("Айгерим К.", donation.GetProperty("sender").GetString());
            Assert.Equal(1500.5, donation.GetProperty("amount").GetDouble());
            Assert.False(donation.GetProperty("test").GetBoolean());
        }
    }
}
