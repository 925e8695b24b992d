using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Alnotor.Infrastructure
{
    public class MSConnectionString
    {
        public string UrlScheme { get; private set; }
        public string MainHost { get; private set; }
        public List<string> AltHosts { get; private set; }
        public bool HaveAltHosts => AltHosts.Count > 0;
        public string BaseIdentifierAsString { get; private set; }

        public static MSConnectionString Parse(string url)
        {
            var schemeEnd = url?.IndexOf("://", StringComparison.Ordinal) ?? -1;
            if (schemeEnd <= 0)
            {
                throw new FormatException(string.Format(LR.Get("The connection string '{0}' has no scheme."), url));
            }
            // Trailing slashes are dropped first, so "host/base/" and "host/base" parse the same.
            var rest = url.Substring(schemeEnd + 3).TrimEnd('/');
            var slash = rest.IndexOf('/');
            // Exactly one slash must remain, splitting hosts from identifier; "host" alone or
            // "host/a/b" is rejected.
            if (slash < 0 || slash == rest.Length - 1 || rest.IndexOf('/', slash + 1) >= 0)
            {
                throw new FormatException(string.Format(LR.Get("The connection string '{0}' has no database identifier."), url));
            }
            // Hosts are trimmed, so "a, b" yields "b"; an empty entry such as in "a,,b" or "/base"
            // fails the check below.
            var hosts = rest.Substring(0, slash).Split(',').Select(h => h.Trim()).ToList();
            foreach (var host in hosts)
            {
                if (host.Length == 0)
                {
                    throw new FormatException(string.Format(LR.Get("The connection string '{0}' has an invalid server address '{1}'."), url, host));
                }
            }
            return new MSConnectionString
            {
                UrlScheme = url.Substring(0, schemeEnd).ToLowerInvariant(),
                MainHost = hosts[0],
                AltHosts = hosts.Skip(1).ToList(),
                BaseIdentifierAsString = rest.Substring(slash + 1),
            };
        }
    }

    public class ManagerService
    {
        Uri _uri;

        /// <summary>
        /// Request timeout in milliseconds; 30000 is 30 seconds.
        /// </summary>
        public int Timeout { get; set; } = 30000;
        public string AddressPort => _uri.Host + ":" + _uri.Port;

        /// <summary>
        /// Returns null for any scheme other than http or https; a string that is not an absolute
        /// URI makes the Uri constructor throw instead.
        /// </summary>
        public static ManagerService GetService(string url)
        {
            var uri = new Uri(url);
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                ? new ManagerService { _uri = uri }
                : null;
        }

        public string GetServerAppInstanceById(string id)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Timeout) })
            {
                return client.GetStringAsync($"{_uri.Scheme}://{AddressPort}/{Uri.EscapeDataString(id)}/AppInstance.xml").GetAwaiter().GetResult();
            }
        }
    }
}
