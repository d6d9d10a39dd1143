using System.Net;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Represents the result of attempting to upload SIEM integration data
    /// </summary>
    public class SiemIntegrationUploadResult
    {
        /// <summary>
        /// HTTP status code of the request, where available
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// <para>
        /// Whether the request failed due to being unable to resolve the host.
        /// <code>StatusCode</code> is also set to a value of <code>(int)System.Net.HttpStatusCode.ServiceUnavailable</code> in this case. 
        /// </para>
        /// <para>A value of <c>true</c> may obligate a client to temporarily suspend transmission of subsequent messages to the same destination.</para>
        /// </summary>
        public bool FailedToResolveHost { get; set; }

        /// <summary>
        /// Whether the request failed due to being unable to connect to the host
        /// <code>StatusCode</code> is also set to a value of <code>(int)System.Net.HttpStatusCode.ServiceUnavailable</code> in this case.
        /// </summary>
        public bool FailedToConnectToHost { get; set; }
    }
}
