/*
 * Registers the device with a repository's registration service to obtain a bearer token, then
 * uploads a SIEM payload to the repository's connection address. Registration and upload each pin
 * their TLS connection to the root certificate hash in their own policy section. An upload whose
 * host name does not resolve is retried once, and a 401 or 403 response leads to one
 * re-registration followed by a full repeat of registration and upload. Errors are mostly logged
 * and reported through SiemIntegrationUploadResult. The registration URI, however, is parsed
 * outside the try block, so a bad one propagates to the caller.
 */
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Rest;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using System;
using System.Net;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Senders
{
    /// <summary>
    /// Holds no per-upload state; every dependency comes from the constructor, and each call builds
    /// its own context and verifier.
    /// </summary>
    public class SiemIntegrationSender : ISiemIntegrationSender
    {
        #region Private Objects

        private readonly Client.Framework.Agent.IAgent _agent;
        private readonly ILogHelper _logHelper;
        private readonly IDeviceManagementController _deviceManagementController;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize SiemIntegrationSender
        /// </summary>
        /// <param name="agent">Client Framework Agent</param>
        /// <param name="logHelper">Logger</param>
        /// <param name="deviceManagementController">Device Manager Controller</param>
        /// <exception cref="ArgumentNullException"></exception>
        public SiemIntegrationSender(Client.Framework.Agent.IAgent agent, ILogHelper logHelper, IDeviceManagementController deviceManagementController)
        {
            _agent = agent ?? throw new ArgumentNullException("agent");
            _logHelper = logHelper ?? throw new ArgumentNullException("logHelper");
            _deviceManagementController = deviceManagementController ?? throw new ArgumentNullException("deviceManagementController");
        }

        #endregion

        #region Certificate Helpers

        /// <summary>
        /// Builds a new verifier whose only trusted root is the single hash from policy, and uses
        /// that set both as the trusted roots and as the constraint set. Registration and upload
        /// each call this with their own policy value.
        /// </summary>
        private ISslCertVerifier GetRootCertVerifier(string rootCertificate)
        {
            _logHelper.LogDebug("Using root SslCertVerifier");
            var trustedRootHashes = new SubjectPublicKeyInfoHashes
            {
                rootCertificate
            };

            return new SslCertVerifier()
            {
                TrustedRootCerts = trustedRootHashes,
                Constraints = new RootCertConstraints(trustedRootHashes)
                {
                    RequireAllCerts = false
                }
            };
        }

        #endregion

        #region Endpoint Helpers

        /// <summary>
        /// new Uri throws ArgumentNullException for null and UriFormatException for a relative or
        /// malformed string. Callers invoke this before their try block, so those exceptions reach
        /// the caller.
        /// </summary>
        private static Uri GetRegistrationUri(string basePath)
        {
            return new Uri(basePath);
        }

        #endregion

        #region Upload Helpers
        /// <summary>
        /// Posts once to policy.Connection.Uri using the connection root certificate. If the host
        /// name did not resolve and this is not already the retry, it calls itself once with retry
        /// set, and the retry's result replaces the first. For example, two resolve failures in a
        /// row return the second result, with FailedToResolveHost still true.
        /// </summary>
        private SiemIntegrationUploadResult PerformUpload(ISiemIntegrationDataPayload dataPayload, SiemIntegrationRepositoryPolicy policy, ISiemIntegrationRestProvider restProvider, string bearerToken, bool retry = false)
        {
            // An empty or malformed connection URI throws UriFormatException here, which the try
            // in RegisterAndUploadData catches.
            var uploadUri = new Uri(policy.Connection.Uri);
            var remoteCertVerifier = GetRootCertVerifier(policy.Connection.RootCertificate);
            var uploadResult = restProvider.PostSiemPayload(dataPayload, bearerToken, uploadUri, remoteCertVerifier);
            
            if (!retry && uploadResult.FailedToResolveHost)
            {
                uploadResult = PerformUpload(dataPayload, policy, restProvider, bearerToken, true);
            }

            if (uploadResult.FailedToResolveHost)
            {
                _logHelper.LogInfo($"Unable to resolve address for repository {policy.Name}");
            }
            else if (uploadResult.FailedToConnectToHost)
            {
                _logHelper.LogInfo($"Unable to connect to address for repository {policy.Name}");
            }

            return uploadResult;
        }

        /// <summary>
        /// Checks its inputs, creates a device management context from policy.Registration, and
        /// confirms that the context yields a tenant id, an agent id and a bearer token before
        /// uploading with that token. The retry flag limits the 401/403 recovery to one extra pass.
        /// </summary>
        private SiemIntegrationUploadResult RegisterAndUploadData(ISiemIntegrationDataPayload dataPayload, SiemIntegrationRepositoryPolicy policy, ISiemIntegrationRestProvider restProvider, bool retry = false)
        {
            // Returned unchanged on the early exits and on registration failure, so callers get a
            // result with no flags set and the default status code.
            var uploadResult = new SiemIntegrationUploadResult();
            if (policy == null)
            {
                _logHelper.LogError("Missing repository configuration for data upload");
                return uploadResult;
            }

            if (restProvider == null)
            {
                _logHelper.LogError("Missing REST Provider for data upload");
                return uploadResult;
            }

            // Parsed before the try, so an invalid registration URI throws out of UploadData
            // instead of being logged.
            var registrationUri = GetRegistrationUri(policy.Registration.Uri);
            var remoteCertVerifier = GetRootCertVerifier(policy.Registration.RootCertificate);
            _logHelper.LogDebug($"Getting registration context from {registrationUri.AbsoluteUri}");

            try
            {
                // The context is disposed when this block ends, including on the early return
                // after re-registration.
                using (var context = _deviceManagementController.CreateContext(
                    registrationUri, 
                    remoteCertVerifier,
                    policy.Registration.Tenant, 
                    policy.Registration.TenantApiKey, 
                    policy.Registration.TenantId))
                {
                    var registered = false;
                    // Set JWT token configuration
                    if (context != null)
                    {
                        context.SetTokenSignatureDetails(policy.Registration.JwtTokenSignatureAlgorithm, policy.Registration.JwtTokenAuthenticationSource);
                    }
                    var bearerToken = context?.GetAuthorizationString();

                    if (context == null)
                    {
                        _logHelper.LogError("Failed to create device manager context to upload data");
                    }
                    else if (string.IsNullOrEmpty(context.TenantId) || string.IsNullOrEmpty(context.AgentId) || string.IsNullOrEmpty(bearerToken))
                    {
                        _logHelper.LogError("Failed to register the device");
                    }
                    else
                    {
                        registered = true;
                        _logHelper.LogDebug($"Successfully registered with {registrationUri.AbsoluteUri}");
                        uploadResult = PerformUpload(dataPayload, policy, restProvider, bearerToken);

                        // On the first pass only, a 401 or 403 makes the context re-register and
                        // then restarts the whole method with retry set. The recursive call builds
                        // its own context while this one is still open, and this context is
                        // disposed only after that call returns. A second 401 on the retry pass is
                        // returned as is.
                        if (!retry)
                        {
                            if (uploadResult.StatusCode == HttpStatusCode.Unauthorized || uploadResult.StatusCode == HttpStatusCode.Forbidden)
                            {
                                _logHelper.LogInfo($"Re-registering with {registrationUri.AbsoluteUri}");
                                context.Reregister(policy.Registration.Tenant, policy.Registration.TenantApiKey, policy.Registration.TenantId);
                                return RegisterAndUploadData(dataPayload, policy, restProvider, true);
                            }
                        }
                    }

                    if (!registered)
                    {
                        _logHelper.LogError($"Registration failed for repository {policy.Name}");
                    }
                }
            }
            catch (Exception e)
            {
                _logHelper.LogException("Exception caught in UploadData", e);
            }

            return uploadResult;
        }

        #endregion

        #region ISiemIntegrationSender

        /// <summary>
        /// Build a SIEM rest provider.
        /// </summary>
        /// <param name="policy">Repository policy.</param>
        /// <returns></returns>
        public ISiemIntegrationRestProvider BuildRestProvider(SiemIntegrationRepositoryPolicy policy)
        {
            // Returns a new provider on each call, built from the agent, the helper's underlying
            // log instance and the helper itself.
            return new SiemIntegrationRestProvider(_agent, _logHelper.Instance, _logHelper);
        }

        /// <summary>
        /// Register with configured repository and send data using upload REST API.
        /// </summary>
        /// <param name="dataPayload">SIEM data payload.</param>
        /// <param name="policy">Repository policy.</param>
        /// <param name="restProvider">Configured REST provider.</param>
        /// <returns></returns>
        public SiemIntegrationUploadResult UploadData(ISiemIntegrationDataPayload dataPayload, SiemIntegrationRepositoryPolicy policy, ISiemIntegrationRestProvider restProvider)
        {
            // Public entry point; it starts on the first pass, so the 401/403 re-registration can
            // happen once.
            return RegisterAndUploadData(dataPayload, policy, restProvider);
        }

        /// <summary>
        /// Register with configured repository to change registration details.
        /// </summary>
        /// <param name="policy">Repository policy.</param>
        /// <returns></returns>
        public void Reregister(SiemIntegrationRepositoryPolicy policy)
        {
            if (policy == null)
            {
                _logHelper.LogError("Missing repository configuration for Re-register");
                return;
            }

            var registrationUri = GetRegistrationUri(policy.Registration.Uri);
            var remoteCertVerifier = GetRootCertVerifier(policy.Registration.RootCertificate);
            _logHelper.LogDebug($"Getting registration context from {registrationUri.AbsoluteUri}");

            try
            {
                using (var context = _deviceManagementController.CreateContext(
                    registrationUri, 
                    remoteCertVerifier,
                    policy.Registration.Tenant, 
                    policy.Registration.TenantApiKey, 
                    policy.Registration.TenantId))
                {
                    if (context == null)
                    {
                        _logHelper.LogError("Failed to create device manager context to re-register");
                        return;
                    }

                    _logHelper.LogInfo($"Re-registering with {registrationUri.AbsoluteUri}");
                    context.Reregister(policy.Registration.Tenant, policy.Registration.TenantApiKey, policy.Registration.TenantId);
                }
            }
            catch (Exception e)
            {
                _logHelper.LogException("Exception caught in Reregister", e);
            }
        }

        #endregion
    }
}
