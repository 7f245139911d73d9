/*
 * A WebClient that sets a 5000 ms timeout on each request the base class creates before returning
 * it.
 */
using System;
using System.Net;

namespace SWSPDWN
{
    class WebClientWithTimeout : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var wr = base.GetWebRequest(address);
            wr.Timeout = 5000; // timeout in milliseconds, ms (5 seconds)
            return wr;
        }
    }
}
