using System.Net;
using System.Threading.Tasks;
using SweatRemover;
using Xunit;

[Collection("server")]
public class SweatRemoverTests
{
    [Fact]
    public async Task ClientSendsBackTheCookieTheServerSet()
    {
        int port = TestPorts.Free();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string seen = null;
        var server = Task.Run(() =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = listener.GetContext();
                if (i == 0) ctx.Response.Headers.Add("Set-Cookie", "session=abc123; Path=/");
                else seen = ctx.Request.Headers["Cookie"];
                ctx.Response.Close();
            }
        });
        await HttpClientManager.Client.GetAsync($"http://127.0.0.1:{port}/login");
        await HttpClientManager.Client.GetAsync($"http://127.0.0.1:{port}/data");
        await server;
        Assert.Equal("session=abc123", seen);
    }
}
