/*
 * Checks what the proxy puts on an outgoing request: the client certificate, a Basic Authorization
 * header sent up front, the ServerToken header, and the default address. Requests are only
 * created, never sent, so no server is needed.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EasySIUIActiveX.EPrescriptionWS;
using Xunit;

namespace EasySIUIActiveX.Tests
{
    public class RequestTests
    {
        class ExposedService : EPrescriptionWSService
        {
            /// <summary>
            /// GetWebRequest is protected on the proxy's base class, so this subclass exposes it to
            /// inspect the request built for the proxy's own Url.
            /// </summary>
            public HttpWebRequest Request() => (HttpWebRequest)GetWebRequest(new Uri(Url));
        }

        [Fact]
        public void TakesItsAddressFromTheSetting()
        {
            // The expected text is the web service URL's DefaultSettingValue in Settings, so
            // changing that default breaks this test.
            Assert.Equal("http://localhost:8080/EPrescriptionWS/services/EPrescriptionWS", new EPrescriptionWSService().Url);
        }

        [Fact]
        public void RequestCarriesCertificateBasicAuthorizationAndServerToken()
        {
            var certificate = new X509Certificate();
            var service = new ExposedService
            {
                Certificate = certificate,
                Credentials = new NetworkCredential("pharmacy", "secret"),
                ServerToken = "token-1"
            };

            var request = service.Request();

            Assert.Same(certificate, Assert.Single(request.ClientCertificates));
            // The expected header is "Basic " plus Base64 of the UTF-8 bytes of "pharmacy:secret",
            // the user and password joined by a colon.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("pharmacy:secret")), request.Headers["Authorization"]);
            Assert.Equal("token-1", request.Headers["ServerToken"]);
        }

        [Fact]
        public void DefaultCredentialsSendNoAuthorizationAndNoTokenIsSent()
        {
            var request = new ExposedService().Request();

            Assert.Null(request.Headers["Authorization"]);
            Assert.Null(request.Headers["ServerToken"]);
            Assert.Empty(request.ClientCertificates);
        }
    }
}
