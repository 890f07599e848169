/*
 * Checks which status text a Member shows and that its setters raise change notifications only
 * when a value really changes.
 */
using LightVoice.Models;

namespace LightVoice.Tests;

public class MemberTests
{
    /// <summary>
    /// The rows fix the order: not online gives "offline" whatever else is set; online but not in
    /// voice gives "veebis"; in voice, "connecting" and "failed" each have their own text and an
    /// empty Connection gives the in-voice text.
    /// </summary>
    [Theory]
    [InlineData(false, true, "connected", "offline")]
    [InlineData(true, false, "failed", "veebis")]
    [InlineData(true, true, "connecting", "\u00fchendub...")]
    [InlineData(true, true, "failed", "\u00fchendus katkes")]
    [InlineData(true, true, "", "h\u00e4\u00e4lkanalis")]
    public void StatusTextFollowsItsOrder(bool online, bool inVoice, string connection, string expected)
    {
        var m = new Member { Online = online, InVoice = inVoice, Connection = connection };
        Assert.Equal(expected, m.StatusText);
    }

    [Fact]
    public void SettersNotifyOnlyOnRealChange()
    {
        var m = new Member { Role = "member" };
        var raised = new List<string?>();
        m.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        m.Role = "owner";
        m.Role = "owner";
        m.Online = true;
        m.Online = true;
        m.Volume = 1.0;
        m.Connection = "failed";

        // Dependent names follow their source: Role also raises RoleLabel, and Online and
        // Connection raise StatusText; setting Volume to 1.0 raises nothing, so 1.0 must already
        // be its value.
        Assert.Equal(new[] { "Role", "RoleLabel", "Online", "StatusText", "Connection", "StatusText" }, raised);
        Assert.Equal("omanik", m.RoleLabel);
        // The plain "member" role has an empty label.
        m.Role = "member";
        Assert.Equal("", m.RoleLabel);
    }
}
