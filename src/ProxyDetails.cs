using System.Net;
using System.Text.RegularExpressions;
using System.IO;

namespace SWSPDWN
{
    class ProxyDetails
    {
        public readonly WebProxy Proxy;

        /// <summary>
        /// Extract proxy details from file
        /// </summary>
        /// <param name="proxyDetailsFile"></param>
        /// <returns></returns>
        static public ProxyDetails ProxyDetailsFromFile(System.IO.FileInfo proxyDetailsFile)
        {

            string proxyAddress = null;
            int portAddress = 0;
            string username = null;
            string password = null;
            bool useDefaultCredentials = false;

            using (StreamReader rdr = proxyDetailsFile.OpenText())
            {
                string source = rdr.ReadToEnd();

                // get the data and put it in the proper place
                Regex reProxyAddress = new Regex(@"^ProxyAddress\s*=[\t\x20]*(?<ProxyAddress>\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
                // An empty or non-numeric port does not match, and leaves the port at 0 as a
                // missing key does.
                Regex rePortAddress = new Regex(@"^PortAddress\s*=[\t\x20]*(?<PortAddress>\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
                Regex reUsername = new Regex(@"^Username\s*=[\t\x20]*(?<Username>\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
                Regex rePassword = new Regex(@"^Password\s*=[\t\x20]*(?<Password>\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
                // The key only has to appear at the start of a line; any value after it is
                // ignored.
                Regex reUseDefaultCredentials = new Regex(@"^UseDefaultCredentials(?<UseDefaultCredentials>)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);

                // A key that is missing gives an empty string rather than null, because Value on a
                // failed match is empty.
                proxyAddress = reProxyAddress.Match(source).Groups["ProxyAddress"].Value;
                username = reUsername.Match(source).Groups["Username"].Value;
                password = rePassword.Match(source).Groups["Password"].Value;
                useDefaultCredentials = reUseDefaultCredentials.IsMatch(source);

                Match m = rePortAddress.Match(source);

                if (m.Success)
                {
                    // Values beyond int range throw an OverflowException out of this method.
                    portAddress = int.Parse(m.Groups["PortAddress"].Value);
                }
            }
            return new ProxyDetails(proxyAddress, portAddress, username, password, useDefaultCredentials);
        }

        /// <summary>
        /// Create a new set of proxy details from parameters
        /// </summary>
        /// <param name="proxyAddress"></param>
        /// <param name="portAddress"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="useDefaultCredentials"></param>
        public ProxyDetails(string proxyAddress, int portAddress, string username, string password, bool useDefaultCredentials)
        {
            // Port 0 still builds a WebProxy, but an empty address gives no host for its URI and
            // throws a UriFormatException.
            Proxy = new WebProxy(proxyAddress, portAddress);

            if (useDefaultCredentials)
            {
                Proxy.UseDefaultCredentials = true;
            }
            else
            {
                // Default credentials take precedence, and a username is only used when it is not
                // blank; the password may be empty.
                if (!string.IsNullOrWhiteSpace(username))
                {
                    Proxy.Credentials = new System.Net.NetworkCredential(username, password);
                }
            }
        }
    }
}
