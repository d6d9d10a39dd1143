/*
 * Sends one SIEM payload as a JSON POST to the events resource under a base address supplied by
 * the caller, and pins the connection with the supplied certificate verifier. The base address and
 * verifier are stored on the inherited provider state before each request, so one instance serves
 * whichever repository the latest call named. Failures become flags on the returned result rather
 * than exceptions, and the HTTP status is copied from the inherited ResponseError.
 */
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Plugin.Communication.Rest;
using Torritix.Client.Framework.Security.Interfaces;
using System;
using System.Net;
using System.Net.NetworkInformation;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Common.Helpers;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Newtonsoft.Json;
using RestSharp;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Rest
{
    /// <summary>
    /// Class for performing SIEM REST requests.
    /// </summary>
    public class SiemIntegrationRestProvider : RestServiceProvider, ISiemIntegrationRestProvider
    {
        #region Definitions

        /// <summary>
        /// Resource path that RestSharp resolves against BaseUri, so the request goes to the events
        /// endpoint under the repository address.
        /// </summary>
        const string UploadApiPath = "events";

        #endregion

        #region Private Variables

        private readonly ILogHelper _logHelper;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="agent">Client Framework Agent</param>
        /// <param name="log">Logger</param>
        /// <param name="logHelper">Logger</param>
        public SiemIntegrationRestProvider(IAgent agent,
            Log log, ILogHelper logHelper) :
            base(agent, log)
        {
            _logHelper = logHelper;
        }

        #endregion

        #region ISiemIntegrationRestProvider

        /// <summary>
        /// POST - Upload SIEM payload with a bearer token for a specified base URL.
        /// </summary>
        /// <param name="payload">Payload to upload.</param>
        /// <param name="bearerToken">Token for auth.</param>
        /// <param name="baseUrl">Base URL for IO Gateway service.</param>
        /// <param name="certVerifier">Certificate verifier (if applicable).</param>
        /// <returns></returns>
        public SiemIntegrationUploadResult PostSiemPayload(ISiemIntegrationDataPayload payload,
            string bearerToken, Uri baseUrl, ISslCertVerifier certVerifier)
        {
            _logHelper.LogDebug($"PostSiemPayload - Begin");

            var request = new RestRequest(UploadApiPath, Method.POST);
            var result = new SiemIntegrationUploadResult();

            try
            {
                // Set on every call, before ExecutePost, so the request uses this call's address
                // and verifier rather than values left from an earlier call.
                BaseUri = baseUrl;
                RemoteCertificateVerifier = certVerifier;
                RestClient.UseSerializer<RestJsonSerializer>();

                // The payload is serialized here and passed to ExecutePost as a string body.
                var payloadJson = JsonConvert.SerializeObject(payload);

                // The typed return value is discarded; success is judged from
                // ResponseError.StatusCode below.
                _ = ExecutePost<RestResponse, string>(request, payloadJson, bearerToken);

                if (ResponseError.StatusCode == HttpStatusCode.OK)
                {
                    _logHelper.LogInfo("PostSiemPayload - Successful");
                }
                else
                {
                    _logHelper.LogError($"{nameof(PostSiemPayload)} - Failed (Http status code = {ResponseError.StatusCode})");
                }
            }
            catch (WebException webEx)
            {
                // A name-resolution failure is recognised only by this message prefix. It sets
                // FailedToResolveHost, which the sender uses to retry the upload once; any other
                // WebException sets FailedToConnectToHost instead.
                if (webEx.Message.StartsWith("The remote name could not be resolved"))
                {
                    _logHelper.LogWarning($"Network connectivity issue");
                    result.FailedToResolveHost = true;
                }
                else
                {
                    _logHelper.LogException("PostSiemPayload - WebException", webEx);
                    result.FailedToConnectToHost = true;
                }
            }
            catch (Exception e)
            {
                _logHelper.LogException("PostSiemPayload - Exception", e);
            }

            // Copied after the try on every path, so the sender can test it for 401 or 403 and
            // re-register.
            result.StatusCode = ResponseError.StatusCode;

            _logHelper.LogDebug("PostSiemPayload - End");

            return result;
        }

        #endregion
    }
}
