/*
 * Exercises AuthController against the live database that Gateway connects to. Refused logins come
 * first, then one session is followed from login through status, refresh and logout. Each step
 * builds a new controller but hands it the same SessionStore, so the tokens issued by login and
 * refresh are checked and removed in that one shared store.
 */
using Melrolia.MobileGateway.Controllers;
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Mvc;

namespace MelroliaMobileGateway.Tests;

public class AuthTests
{
    [Fact]
    public async Task Login_refuses_wrong_password_and_empty_user_name()
    {
        var auth = Gateway.With(new AuthController(Gateway.Repository(), Gateway.Sessions()));

        // A wrong password for an existing user gives 401, while an empty user name is turned away
        // with 400; both put their reason in the body's message property.
        var wrong = await auth.Login(new LoginRequest(Gateway.AdminUser, "not-the-password", "test-wrong"), CancellationToken.None);
        var unauthorized = Assert.IsType<UnauthorizedObjectResult>(wrong.Result);
        Assert.Equal("بيانات الدخول غير صحيحة أو الحساب غير نشط.", Gateway.Json(unauthorized.Value).GetProperty("message").GetString());

        var empty = await auth.Login(new LoginRequest("", "x", "test-empty"), CancellationToken.None);
        var bad = Assert.IsType<BadRequestObjectResult>(empty.Result);
        Assert.Equal("اسم المستخدم وكلمة المرور مطلوبان.", Gateway.Json(bad.Value).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Login_session_status_refresh_and_logout()
    {
        var deviceId = "test-" + Guid.NewGuid().ToString("N")[..8];
        var (login, sessions, user) = await Gateway.SignInAsync(deviceId);
        Assert.StartsWith("at_", login.Token);
        Assert.Equal(Gateway.AdminUser, login.User.UserName);
        Assert.True(login.Permissions!.CanViewDashboard);

        var repo = Gateway.Repository();
        // SessionStatus reads the user that the test places in HttpContext.Items and must report
        // the device id sent at login.
        var status = Gateway.With(new AuthController(repo, sessions), user).SessionStatus();
        Assert.Equal(200, Gateway.StatusOf(status));
        Assert.Equal(deviceId, Gateway.Json(Gateway.ValueOf(status)).GetProperty("deviceId").GetString());

        // Refresh gets no user in context, only the refresh token and the device id; the new
        // access token must differ from the old one and be live in the shared store.
        var refreshed = await Gateway.With(new AuthController(repo, sessions)).Refresh(new RefreshTokenRequest(login.RefreshToken, deviceId), CancellationToken.None);
        var pair = Assert.IsType<LoginResponse>(refreshed.Value);
        Assert.NotEqual(login.Token, pair.Token);
        Assert.True(sessions.TryGet(pair.Token, out _));

        // Logout finds the session through the Authorization bearer header that With sets, answers
        // 204 and removes the refreshed token from the store.
        var logout = Gateway.With(new AuthController(repo, sessions), bearer: pair.Token).Logout();
        Assert.IsType<NoContentResult>(logout);
        Assert.False(sessions.TryGet(pair.Token, out _));
    }
}
