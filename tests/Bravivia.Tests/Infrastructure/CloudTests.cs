/*
 * Checks the desktop's cloud registration, sign-in and billing calls against a local test service.
 * The class is in the Local server collection, so xUnit runs it one test at a time with the other
 * classes in that collection. A registration is kept as pending and can be repeated with the same
 * result. Enrolment and sign-in are refused with the service's error code while the subscription
 * is unpaid. A paid company signs in, refreshes its session and passes the workspace check until
 * its offline lease ends or its clock checkpoint shows the clock set back.
 */
using System.Net.Http.Json;
using Bravivia.Contracts.Api;
using Bravivia.Infrastructure;

namespace Bravivia.Tests.Infrastructure;

[Collection("Local server")]
public class CloudTests
{
    [Fact]
    public async Task RegistrationIsKeptAndEnrolmentRefusedWhileUnpaid()
    {
        // A fresh registration code per run keeps runs apart.
        var code = "reg-" + Guid.NewGuid().ToString("N")[..10];
        var draft = CloudCommerce.PrepareRegistration("https://registration-service.example", code, "New Co", "USD", "owner", TestCompany.Password, "Owner", "owner@example.com", "");
        // The pending registration keeps the request, with its password blanked.
        Assert.Equal("", CloudCommerce.PendingRegistration()!.Request.Password);

        var first = await CloudCommerce.RegisterAsync(draft, default);
        var retried = CloudCommerce.PrepareRegistration("https://registration-service.example", code, "New Co", "USD", "owner", TestCompany.Password, "Owner", "owner@example.com", "");
        // Registering again with the same code returns the same tenant.
        Assert.Equal(first.TenantId, (await CloudCommerce.RegisterAsync(retried, default)).TenantId);

        // Enrolment of an unpaid tenant is refused with the service's error code in the
        // exception's Data, and the pending registration remains.
        var refused = await Assert.ThrowsAsync<BusinessException>(() => CloudCommerce.CompleteEnrollmentAsync(retried, first, default));
        Assert.Equal("subscription_inactive", refused.Data["CloudErrorCode"]);
        Assert.Equal(code, CloudCommerce.PendingRegistration()!.Request.Code);
    }

    [Fact]
    public async Task PaidCompanySignsInRefreshesAndOpensTheWorkspace()
    {
        var code = await TestService.Register(paid: false);
        var unpaid = await Assert.ThrowsAsync<BusinessException>(() => CloudEnrollment.SignInAsync("https://cloud.example", code, "owner", TestCompany.Password, DatabaseMode.Hybrid, "", 15, default, null));
        // While unpaid, the refusal carries both the error code and HTTP status 403.
        Assert.Equal(("subscription_inactive", 403), (unpaid.Data["CloudErrorCode"], unpaid.Data["CloudStatusCode"]));
        await TestService.MarkPaid(code);

        var profile = await CloudEnrollment.EnrollAsync("https://cloud.example", code, "owner", TestCompany.Password, DatabaseMode.Hybrid);
        using var store = await DatabaseProfiles.OpenAsync(profile);
        // The offline authority is attached before login. The workspace check then passes with the
        // profile and is refused without one.
        CloudOfflineAuthority.Attach(store, profile);
        profile = await CloudEnrollment.LoginAsync(profile, store, "owner", TestCompany.Password, false);
        CommercialWorkspace.Require(store, profile);
        Assert.Throws<BusinessException>(() => CommercialWorkspace.Require(store, null));

        var session = CloudSessions.Load(profile, store.User!.Id)!;
        using var client = CloudEnrollment.Client(profile.ApiUrl);
        // Posting the stored refresh token to the refresh route returns a new access token, which
        // still reads the subscription as active.
        using var response = await client.PostAsJsonAsync(ApiRoutes.Refresh, new RefreshRequest(session.RefreshToken), CloudEnrollment.Json);
        var renewed = (await response.Content.ReadFromJsonAsync<CloudLoginResult>(CloudEnrollment.Json))!;
        Assert.NotEqual(session.AccessToken, renewed.AccessToken);
        Assert.Equal("active", (await CloudCommerce.GetSubscriptionAsync(profile.ApiUrl, renewed.AccessToken)).Status);

        // The lease running out, or the clock set back past the last time seen, refuses again.
        Assert.Contains("expired", Assert.Throws<BusinessException>(() => CommercialWorkspace.Require(store, profile with { OfflineAuthorizedUntil = DateTimeOffset.UtcNow.AddMinutes(-1) })).Message);
        // Each profile has a protected clock file. Moving LastSeen two hours ahead makes the real
        // clock look set back.
        var clock = Path.Combine(DatabaseProfiles.Root, "Clock", profile.ProfileId + ".protected");
        var checkpoint = ProtectedConfiguration.Read<CloudOfflineAuthority.ClockCheckpoint>(clock);
        ProtectedConfiguration.Save(clock, checkpoint with { LastSeen = DateTimeOffset.UtcNow.AddHours(2) });
        Assert.Contains("backwards", Assert.Throws<BusinessException>(() => CommercialWorkspace.Require(store, profile)).Message);
    }

    [Fact]
    public async Task SubscriptionStaysUnpaidAndCheckoutStaysOnTheService()
    {
        var code = await TestService.Register(paid: false);
        // A billing sign-in works even while the subscription is unpaid.
        var billing = await CloudCommerce.SignInForBillingAsync("https://cloud.example", code, "owner", TestCompany.Password, default);
        var subscription = await CloudCommerce.GetSubscriptionAsync("https://cloud.example", billing.AccessToken);

        var purchase = await CloudCommerce.PurchaseAsync("https://cloud.example", billing.AccessToken, billing.TenantId, subscription.ExpiresAt, default);
        // Purchasing twice returns the same purchase. Its checkout URL must lie on the test
        // service, and the same path on another host is refused.
        Assert.Equal(purchase.PurchaseId, (await CloudCommerce.PurchaseAsync("https://cloud.example", billing.AccessToken, billing.TenantId, subscription.ExpiresAt, default)).PurchaseId);
        Assert.StartsWith(TestService.Url, CloudCommerce.ValidateCheckoutUrl(purchase.CheckoutUrl!).AbsoluteUri);
        Assert.Throws<BusinessException>(() => CloudCommerce.ValidateCheckoutUrl("https://pay.elsewhere.example/checkout/" + purchase.PurchaseId));

        // A purchase that is not paid yet leaves the company refused.
        var signIn = await Assert.ThrowsAsync<BusinessException>(() => CloudEnrollment.SignInAsync("https://cloud.example", code, "owner", TestCompany.Password, DatabaseMode.Hybrid, "", 15, default, null));
        Assert.Equal("subscription_inactive", signIn.Data["CloudErrorCode"]);
    }
}
