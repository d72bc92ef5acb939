using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EasySIUIActiveX
{
    internal static class Utils
    {
        // Prepares every request of the web service proxy: the client certificate,
        // Basic authentication sent up front rather than after a challenge, and the server token.
        public static void SetupRequest(HttpWebRequest webRequest, X509Certificate certificate, ICredentials credentials, string serverToken)
        {
            if (certificate != null)
                webRequest.ClientCertificates.Add(certificate);

            var credential = credentials?.GetCredential(webRequest.RequestUri, "Basic");
            if (credential != null && !string.IsNullOrEmpty(credential.UserName))
            {
                var userAndPassword = Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password);
                webRequest.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(userAndPassword);
            }

            if (!string.IsNullOrEmpty(serverToken))
                webRequest.Headers["ServerToken"] = serverToken;
        }
    }
}
