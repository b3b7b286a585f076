/*
 * Binding a licence at a domain that cannot resolve must fail, report the message Message gives
 * for that status, and leave nothing for Load.
 */
using HedLauncher;

namespace HedDesktop.Tests;

public class LicenseTests
{
    [Fact]
    public async Task ActivationAgainstUnreachableServerIsRefusedAndGrantsNothing()
    {
        var result = await LicenseService.ValidateAndBindAsync(new("user@example.invalid", "code"), reportSuccess: true);

        Assert.NotEqual("active", result.Status);
        Assert.Equal(LicenseService.Message(result.Status), result.Message);
        Assert.Null(LicenseService.Load());
    }
}
