using System.Text.Json;
using Melrolia.MobileGateway.Controllers;
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Melrolia.MobileGateway.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelroliaMobileGateway.Tests;

/// <summary>
/// Builds the gateway's own objects as Program.cs wires them, against the local MariaDB loaded
/// from db/schema.sql (admin / admin123), and signs in through AuthController.
/// </summary>
public static class Gateway
{
    public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=melrolia;User ID=melrolia;Password=melrolia";
    public const string AdminUser = "admin";
    public const string AdminPassword = "admin123";

    static Gateway()
    {
        // The gateway's own test switch: session files go to a fresh temp folder, no seat quota.
        Environment.SetEnvironmentVariable("MELROLIA_TEST_DB", "melrolia");
    }

    public static MelroliaRepository Repository() =>
        new(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Melrolia"] = ConnectionString })
            .Build());

    public static SessionStore Sessions() => new();

    /// <summary>Gives the controller a request context, with the user set as the middleware sets it.</summary>
    public static T With<T>(T controller, SessionUser? user = null, string? bearer = null) where T : ControllerBase
    {
        var http = new DefaultHttpContext();
        http.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback;
        http.Items["CorrelationId"] = Guid.NewGuid().ToString("N");
        if (user is not null) http.Items["MelroliaUser"] = user;
        if (bearer is not null) http.Request.Headers.Authorization = "Bearer " + bearer;
        controller.ControllerContext = new ControllerContext { HttpContext = http };
        return controller;
    }

    /// <summary>Signs the admin in through AuthController.Login and returns the response and the session store.</summary>
    public static async Task<(LoginResponse Login, SessionStore Sessions, SessionUser User)> SignInAsync(string? deviceId = null)
    {
        var sessions = Sessions();
        var auth = With(new AuthController(Repository(), sessions));
        var result = await auth.Login(new LoginRequest(AdminUser, AdminPassword, deviceId ?? "test-" + Guid.NewGuid().ToString("N")[..8]), CancellationToken.None);
        var login = Assert.IsType<LoginResponse>(result.Value);
        Assert.True(sessions.TryGet(login.Token, out var user));
        return (login, sessions, user!);
    }

    public static int StatusOf(IActionResult result) => result switch
    {
        ObjectResult o => o.StatusCode ?? 200,
        StatusCodeResult s => s.StatusCode,
        _ => 200
    };

    public static object? ValueOf(IActionResult result) => (result as ObjectResult)?.Value;

    public static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    /// <summary>The body of a 200 answer, as the client reads it.</summary>
    public static JsonElement Ok(IActionResult result)
    {
        Assert.Equal(200, StatusOf(result));
        return Json(ValueOf(result));
    }

    public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Debit and credit totals of one journal entry, read back from regs_b.</summary>
    public static (decimal Debit, decimal Credit, int Lines) JournalTotals(long regHeadId)
    {
        using var c = new MySqlConnector.MySqlConnection(ConnectionString);
        c.Open();
        using var cmd = new MySqlConnector.MySqlCommand("SELECT IFNULL(SUM(RegM),0), IFNULL(SUM(RegD),0), COUNT(*) FROM regs_b WHERE RegHeadID = @id", c);
        cmd.Parameters.AddWithValue("@id", regHeadId);
        using var r = cmd.ExecuteReader();
        r.Read();
        return (r.GetDecimal(0), r.GetDecimal(1), r.GetInt32(2));
    }

    public static object? Scalar(string sql, params (string Name, object Value)[] args)
    {
        using var c = new MySqlConnector.MySqlConnection(ConnectionString);
        c.Open();
        using var cmd = new MySqlConnector.MySqlCommand(sql, c);
        foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, a.Value);
        return cmd.ExecuteScalar();
    }
}
