/*
 * Checks how ProxyDetails reads a proxy file: address and port form the proxy URI, a username and
 * password become credentials, a UseDefaultCredentials line takes precedence, and a blank username
 * leaves no credentials.
 */
using System.IO;
using System.Net;
using Xunit;

namespace SWSPDWN.Tests
{
    public class ProxyDetailsTests
    {
        [Fact]
        public void ReadsTheProxyFileRules()
        {
            WebProxy proxy = Read("ProxyAddress=proxy.example\nPortAddress=3128\nUsername=bob\nPassword=secret\n");
            // Host and port are combined into an http URI ending in a slash.
            Assert.Equal(new System.Uri("http://proxy.example:3128/"), proxy.Address);
            NetworkCredential credential = Assert.IsType<NetworkCredential>(proxy.Credentials);
            Assert.Equal("bob", credential.UserName);
            Assert.Equal("secret", credential.Password);

            // UseDefaultCredentials wins over Username and Password.
            proxy = Read("ProxyAddress=proxy.example\nPortAddress=3128\nUsername=bob\nPassword=secret\nUseDefaultCredentials\n");
            Assert.True(proxy.UseDefaultCredentials);
            // Same instance, not merely equal credentials.
            Assert.Same(CredentialCache.DefaultCredentials, proxy.Credentials);

            // A blank Username sets no credentials.
            proxy = Read("ProxyAddress=proxy.example\nPortAddress=3128\nUsername=\nPassword=secret\n");
            Assert.Null(proxy.Credentials);
        }

        static WebProxy Read(string text)
        {
            // Each case goes through a real file because ProxyDetailsFromFile takes a FileInfo;
            // the file is deleted once it has been read.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            WebProxy proxy = ProxyDetails.ProxyDetailsFromFile(new FileInfo(file)).Proxy;
            File.Delete(file);
            return proxy;
        }
    }
}
