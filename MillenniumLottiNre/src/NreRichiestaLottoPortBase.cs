using System;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;

namespace Millennium.LottiNre
{
    /// <summary>
    /// What the proxies of both web references share: the service wants HTTP Basic credentials on
    /// every call, so Username and Password go into the Authorization header of each request.
    /// </summary>
    public abstract class NreRichiestaLottoPortBase : SoapHttpClientProtocol
    {
        public string Username { get; set; }
        public string Password { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            if (!string.IsNullOrEmpty(Username))
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
            return request;
        }
    }
}
