/*
 * Checks that GetToken yields a JWT whose payload carries the tenant, the client id and the Graph
 * default scope, with a UTC expiry about an hour ahead. It also checks that an empty secret fails
 * with a readable error, which ClearError resets to null.
 */
using System;
using System.Text;
using MainProxy;
using Xunit;

public class O365Tests
{
    [Fact]
    public void GetTokenGivesAGraphAppTokenOrTheReason()
    {
        var o = new O365Proxy();
        string token = null;
        DateTime expires = default;
        const string client = "11111111-2222-3333-4444-555555555555";
        Assert.True(o.GetToken("contoso.onmicrosoft.com", client, "titok", ref token, ref expires));
        var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // The payload is base64url, so - and _ are mapped back and it is padded to a multiple of
        // four: 22 chars become 24, with two '='.
        payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
        Assert.Contains("\"tid\":\"contoso.onmicrosoft.com\"", payload);
        Assert.Contains("\"appid\":\"" + client + "\"", payload);
        Assert.Contains("\"scp\":\"https://graph.microsoft.com/.default\"", payload);
        Assert.Equal(DateTimeKind.Utc, expires.Kind);
        Assert.InRange((expires - DateTime.UtcNow).TotalMinutes, 59, 60);

        Assert.False(o.GetToken("contoso.onmicrosoft.com", client, "", ref token, ref expires));
        Assert.Equal("The client secret is empty.", o.GetlastError());
        o.ClearError();
        Assert.Null(o.GetlastError());
    }
}
