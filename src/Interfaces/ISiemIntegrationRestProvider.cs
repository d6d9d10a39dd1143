/*
 * Posts one payload to a base URL with a bearer token and a certificate verifier, and returns the
 * upload result.
 */
using System;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationRestProvider
    {
        SiemIntegrationUploadResult PostSiemPayload(ISiemIntegrationDataPayload payload, string bearerToken, Uri baseUrl, ISslCertVerifier certVerifier);
    }
}
