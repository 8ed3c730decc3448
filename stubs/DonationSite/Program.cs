// STAND-IN for the donation site: not the real site, a small in-memory replacement so the app and
// its tests have a site to link to and send donations to. It serves the device calls under
// /donate, and the owner's side: the waiting link requests, their approval and the donations it
// accepted. Users come from --user NAME:PASSWORD (repeatable); it binds where --urls says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DonationSite
{
    public record LoginRequest(string Username, string Password, string DeviceUuid, string DeviceName);
    public record LinkRequest(string Username, string DeviceUuid, string DeviceName);
    public record Donation(string Username, string DeviceUuid, string Sender, double Amount, string Message, bool Test);

    public class Device
    {
        public string Uuid { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string? Token { get; set; }
    }

    public static class SiteApp
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var users = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--user")
                {
                    string[] pair = args[i + 1].Split(':', 2);
                    users[pair[0]] = pair[1];
                }
            }
            var devices = new Dictionary<string, Device>();
            var donations = new List<Donation>();
            var gate = new object();

            var builder = WebApplication.CreateBuilder(args);
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
            var app = builder.Build();
            var site = app.MapGroup("/donate");

            string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

            site.MapPost("/device/login", (LoginRequest request) =>
            {
                lock (gate)
                {
                    if (!users.TryGetValue(request.Username, out string? password) || password != request.Password)
                    {
                        return Results.Json(new { error = "Неверное имя пользователя или пароль" }, statusCode: 401);
                    }
                    var device = new Device { Uuid = request.DeviceUuid, Username = request.Username, DeviceName = request.DeviceName, Token = NewToken() };
                    devices[device.Uuid] = device;
                    return Results.Ok(new { uuid = device.Uuid, token = device.Token });
                }
            });

            site.MapPost("/device/request", (LinkRequest request) =>
            {
                lock (gate)
                {
                    if (!users.ContainsKey(request.Username))
                    {
                        return Results.Json(new { error = "Пользователь не найден" }, statusCode: 404);
                    }
                    devices[request.DeviceUuid] = new Device { Uuid = request.DeviceUuid, Username = request.Username, DeviceName = request.DeviceName };
                    return Results.Ok(new { status = "pending" });
                }
            });

            site.MapGet("/device/status", (string uuid) =>
            {
                lock (gate)
                {
                    return devices.TryGetValue(uuid, out Device? device) && device.Token != null
                        ? Results.Ok(new { linked = true, token = device.Token })
                        : Results.Ok(new { linked = false });
                }
            });

            site.MapGet("/device/pending", () =>
            {
                lock (gate)
                {
                    return devices.Values.Where(device => device.Token == null).ToList();
                }
            });

            site.MapPost("/device/approve", (string uuid) =>
            {
                lock (gate)
                {
                    if (!devices.TryGetValue(uuid, out Device? device))
                    {
                        return Results.Json(new { error = "Запрос не найден" }, statusCode: 404);
                    }
                    device.Token = NewToken();
                    return Results.Ok(new { linked = true });
                }
            });

            site.MapPost("/", (Donation donation, HttpRequest request) =>
            {
                lock (gate)
                {
                    string bearer = request.Headers.Authorization.ToString();
                    if (!devices.TryGetValue(donation.DeviceUuid, out Device? device) || device.Token == null
                        || bearer != $"Bearer {device.Token}" || device.Username != donation.Username)
                    {
                        return Results.Json(new { error = "Устройство не привязано" }, statusCode: 401);
                    }
                    donations.Add(donation);
                    return Results.Ok(new { status = "ok" });
                }
            });

            site.MapGet("/donations", () =>
            {
                lock (gate)
                {
                    return donations.ToList();
                }
            });

            return app;
        }
    }
}
