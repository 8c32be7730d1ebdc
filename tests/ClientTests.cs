/*
 * Checks technician sign-in against the in-process server: a session kept in a storage scope
 * resumes in a new client until logout, and login, MFA and password-change errors come back as
 * server messages.
 */
using NorvoRio.Remote.Client;

namespace NorvoRio.Remote.Tests;

public class ClientTests
{
    [Fact]
    public async Task Signup_signs_in_and_a_new_client_resumes_until_logout()
    {
        var scope = Server.Scope();
        // Passing the same scope to every client lets later clients find the saved sign-in.
        var (tech, email, _) = await Server.SignUpAsync(scope);
        Assert.Equal((email, "Teknik", "Org"), (tech.User!.Email, tech.User.Name, tech.User.Organization));
        var again = new TechnicianClient(await Server.Url, scope);
        await again.TryResumeAsync();
        Assert.Equal(email, again.User?.Email);
        await again.LogoutAsync();
        Assert.Null(again.User);
        // After logout, nothing is left in the scope to resume from.
        var third = new TechnicianClient(await Server.Url, scope);
        await third.TryResumeAsync();
        Assert.Null(third.User);
    }

    [Fact]
    public async Task Wrong_password_and_wrong_code_give_the_server_error_and_a_changed_password_holds()
    {
        var (tech, email, secret) = await Server.SignUpAsync();
        // English is selected so the error messages can be compared as text.
        tech.Language = "en";
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => tech.LoginAsync(email, "gabim12345"));
        Assert.Equal("Wrong e-mail or password.", e.Message);
        await tech.ChangePasswordAsync("fjalekalim1", "iri-fjalekalim");
        await Assert.ThrowsAsync<InvalidOperationException>(() => tech.LoginAsync(email, "fjalekalim1"));
        var step = (await tech.LoginAsync(email, "iri-fjalekalim"))!.Value;
        Assert.Equal("verify", step.GetProperty("mfa").GetString());
        var mfa = step.GetProperty("mfaToken").GetString()!;
        // Picks a code that differs from the current one, so the wrong-code check cannot pass by
        // accident.
        var wrong = Server.Totp(secret) == "000000" ? "000001" : "000000";
        e = await Assert.ThrowsAsync<InvalidOperationException>(() => tech.MfaVerifyAsync(mfa, wrong));
        Assert.Equal("The verification code is wrong.", e.Message);
        // A null result means verification succeeded, as in SignUpAsync.
        Assert.Null(await tech.MfaVerifyAsync(mfa, Server.Totp(secret)));
    }
}
