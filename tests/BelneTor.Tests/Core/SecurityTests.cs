using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using Xunit;

namespace BelneTor.Tests.Core;

public class PendingSessionApprovalsTests
{
    private readonly ManualTime _time = new(new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public void Issued_key_admits_its_viewer_once()
    {
        var approvals = new PendingSessionApprovals(_time);
        Assert.True(approvals.TryIssue("s1", "111222333", ConnectionPermissions.ViewScreen, out var key));

        Assert.Equal(ApprovalResult.Approved, approvals.TryConsume("s1", "111222333", key, out var approval));
        Assert.Equal(ConnectionPermissions.ViewScreen, approval!.Permissions);
        Assert.Equal(ApprovalResult.UnknownSession, approvals.TryConsume("s1", "111222333", key, out _));
        Assert.True(approvals.TryIssue("s2", "111222333", ConnectionPermissions.ViewScreen, out _));
        Assert.False(approvals.TryIssue("s2", "111222333", ConnectionPermissions.ViewScreen, out _));
    }

    [Fact]
    public void Key_expires_at_its_lifetime()
    {
        var approvals = new PendingSessionApprovals(_time);
        approvals.TryIssue("s1", "111222333", ConnectionPermissions.ViewScreen, out var key);

        _time.Now += PendingSessionApprovals.DefaultLifetime;
        Assert.Equal(ApprovalResult.Expired, approvals.TryConsume("s1", "111222333", key, out _));
    }

    [Fact]
    public void Third_failure_burns_the_session_and_a_wrong_device_counts()
    {
        var approvals = new PendingSessionApprovals(_time);
        approvals.TryIssue("s1", "111222333", ConnectionPermissions.ViewScreen, out var key);

        Assert.Equal(ApprovalResult.DeviceMismatch, approvals.TryConsume("s1", "999888777", key, out _));
        Assert.Equal(ApprovalResult.InvalidKey, approvals.TryConsume("s1", "111222333", new byte[32], out _));
        Assert.Equal(ApprovalResult.InvalidKey, approvals.TryConsume("s1", "111222333", new byte[31], out _));
        Assert.Equal(ApprovalResult.UnknownSession, approvals.TryConsume("s1", "111222333", key, out _));
    }
}

public class PasswordAndNameTests
{
    [Fact]
    public async Task Password_hash_verifies_only_the_same_password()
    {
        var stored = await PasswordHasher.HashAsync("gizli parola");

        Assert.True(await PasswordHasher.VerifyAsync("gizli parola", stored));
        Assert.False(await PasswordHasher.VerifyAsync("başka parola", stored));
    }

    [Theory]
    [InlineData("not*base64:zz")]
    [InlineData("no-separator")]
    public async Task Malformed_stored_hash_answers_false(string stored) =>
        Assert.False(await PasswordHasher.VerifyAsync("pw", stored));

    [Theory]
    [InlineData("Ali\tVeli\nX  Y", "Ali Veli X Y")]
    [InlineData("  \u200BAhmet\u0007  ", "Ahmet")]
    [InlineData("1234567890123456789012345678901234567890", "12345678901234567890123456789012")]
    public void Display_name_is_cleaned(string raw, string expected) =>
        Assert.Equal(expected, DisplayNameSanitizer.Sanitize(raw));
}
