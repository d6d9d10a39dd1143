// Stand-in for the maker's REST service provider and certificate pinning (client framework), which cannot be had here.
// Requests go through RestSharp; a server certificate is accepted only when the verifier's SPKI pins accept its chain.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface ISslCertVerifier
    {
        bool Verify(X509Certificate certificate, X509Chain chain);
    }
}

namespace Torritix.Client.Framework.Security
{
    /// <summary>Base64 SHA-256 hashes of certificates' SubjectPublicKeyInfo; anything else is refused.</summary>
    public class SubjectPublicKeyInfoHashes : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            if (item == null || Convert.FromBase64String(item).Length != 32)
                throw new ArgumentException("Not a base64 SHA-256 hash of a SubjectPublicKeyInfo", nameof(item));
            base.InsertItem(index, item);
        }

        public static string Compute(X509Certificate certificate)
        {
            // Certificate ::= SEQUENCE { tbsCertificate SEQUENCE { [0] version OPTIONAL, serialNumber, signature,
            //                            issuer, validity, subject, subjectPublicKeyInfo, ... }, ... }
            var der = certificate.GetRawCertData();
            var position = 0;
            ReadHeader(der, ref position);
            ReadHeader(der, ref position);
            if (der[position] == 0xA0)
                Skip(der, ref position);
            for (var field = 0; field < 5; field++)
                Skip(der, ref position);
            var start = position;
            Skip(der, ref position);
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(der, start, position - start));
            }
        }

        private static int ReadHeader(byte[] der, ref int position)
        {
            position++;
            int length = der[position++];
            if (length >= 0x80)
            {
                var bytes = length & 0x7F;
                for (length = 0; bytes > 0; bytes--)
                    length = (length << 8) | der[position++];
            }
            return length;
        }

        private static void Skip(byte[] der, ref int position)
        {
            var length = ReadHeader(der, ref position);
            position += length;
        }
    }

    public class RootCertConstraints
    {
        private readonly SubjectPublicKeyInfoHashes _hashes;

        public RootCertConstraints(SubjectPublicKeyInfoHashes hashes) { _hashes = hashes; }

        /// <summary>Whether every certificate of the chain must be pinned, rather than one.</summary>
        public bool RequireAllCerts { get; set; }

        public bool IsSatisfiedBy(IEnumerable<string> chainHashes) =>
            RequireAllCerts ? chainHashes.All(_hashes.Contains) : chainHashes.Any(_hashes.Contains);
    }

    public class SslCertVerifier : ISslCertVerifier
    {
        public SubjectPublicKeyInfoHashes TrustedRootCerts { get; set; } = new SubjectPublicKeyInfoHashes();
        public RootCertConstraints Constraints { get; set; }

        public bool Verify(X509Certificate certificate, X509Chain chain)
        {
            var chainHashes = new[] { certificate }
                .Concat(chain?.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate) ?? Enumerable.Empty<X509Certificate>())
                .Select(SubjectPublicKeyInfoHashes.Compute).Distinct().ToList();
            return Constraints?.IsSatisfiedBy(chainHashes) ?? chainHashes.Any(TrustedRootCerts.Contains);
        }
    }
}

namespace Torritix.Client.Framework.Plugin.Communication.Rest
{
    public class RestJsonSerializer : IRestSerializer
    {
        public string[] SupportedContentTypes { get; } = { "application/json", "text/json" };
        public DataFormat DataFormat => DataFormat.Json;
        public string ContentType { get; set; } = "application/json";
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj);
        public string Serialize(Parameter parameter) => Serialize(parameter.Value);
        public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content);
    }

    public class RestResponseError
    {
        public HttpStatusCode StatusCode { get; set; }
    }

    public class RestServiceProvider
    {
        private readonly Log _log;

        public RestServiceProvider(IAgent agent, Log log)
        {
            _log = log;
            RestClient.RemoteCertificateValidationCallback = ValidateServerCertificate;
        }

        public Uri BaseUri { get; set; }
        public ISslCertVerifier RemoteCertificateVerifier { get; set; }
        public RestClient RestClient { get; } = new RestClient();

        /// <summary>The status of the last request.</summary>
        public RestResponseError ResponseError { get; private set; } = new RestResponseError();

        /// <summary>Posts the body (a string is sent as the JSON it holds); a transport failure is thrown as its <see cref="WebException"/>.</summary>
        public TResponse ExecutePost<TResponse, TBody>(RestRequest request, TBody body, string bearerToken)
        {
            ResponseError = new RestResponseError { StatusCode = HttpStatusCode.ServiceUnavailable };
            RestClient.BaseUrl = BaseUri;
            request.Method = Method.POST;
            if (body is string json)
                request.AddParameter("application/json", json, ParameterType.RequestBody);
            else
                request.AddJsonBody(body);
            if (!string.IsNullOrEmpty(bearerToken))
                request.AddHeader("Authorization", $"Bearer {bearerToken}");

            var response = RestClient.Execute(request);
            if (response.ErrorException is WebException webException)
                throw webException;

            ResponseError = new RestResponseError { StatusCode = response.StatusCode };
            _log.Write("DEBUG", $"POST {RestClient.BuildUri(request)}: {(int)response.StatusCode} {response.StatusDescription}");
            return response is TResponse typed ? typed : RestClient.Deserialize<TResponse>(response).Data;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) =>
            RemoteCertificateVerifier?.Verify(certificate, chain) ?? errors == SslPolicyErrors.None;
    }
}
