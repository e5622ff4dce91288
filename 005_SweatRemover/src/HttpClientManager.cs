/*
 * Lazily builds one shared HttpClient that stores cookies in a shared CookieContainer, follows
 * redirects and times out after 30 seconds. The container is created only on the first read of
 * Client, so CookieContainer returns null and DebugCookies does nothing before then.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Windows;

namespace SweatRemover
{
    public static class HttpClientManager
    {
        private static HttpClient _client;
        private static CookieContainer _cookieContainer;

        public static HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    // The same container is kept in a field, so callers can read the cookies the
                    // handler stores.
                    _cookieContainer = new CookieContainer();
                    _client = new HttpClient(new HttpClientHandler
                    {
                        CookieContainer = _cookieContainer,
                        UseCookies = true,
                        AllowAutoRedirect = true
                    });
                    _client.Timeout = TimeSpan.FromSeconds(30);
                }
                return _client;
            }
        }

        public static CookieContainer CookieContainer
        {
            get { return _cookieContainer; }
        }

        public static void DebugCookies()
        {
            if (_cookieContainer == null) return;
            // Lists only the cookies that would be sent to this fixed host, and opens one modal
            // dialog for each.
            var cookies = _cookieContainer.GetCookies(new Uri("http://devicevendor.example"));
            foreach (Cookie cookie in cookies)
            {
                MessageBox.Show($"Cookie: {cookie.Name} = {cookie.Value}");
            }
        }
    }
}
