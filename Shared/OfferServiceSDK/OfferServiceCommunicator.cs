/*
 * Builds engine URLs from a host, a bundle id and an install id fixed at construction, and sends
 * each call through one helper. The offer-list call posts the criteria as JSON. The detail and
 * fallback calls fetch by GET. Every reply is read as UTF-8 and deserialized into the requested
 * response type.
 */
using System.Net;
using System.Text;
using OfferServiceSDK.Model.DTO.Request;
using OfferServiceSDK.Model.DTO.Response;
using Shared.Common.Utilities.JsonComponent;

namespace OfferServiceSDK.Services
{
    /// <summary>
    /// Talks JSON over HTTP to the offer engine; failures are thrown as WebException.
    /// </summary>
    public class OfferServiceCommunicator
    {
        private readonly string _hostUri;
        private readonly string _bundleId;
        private readonly string _installId;

        public OfferServiceCommunicator(string hostUri, string bundleId, string installId)
        {
            _hostUri = hostUri;
            _bundleId = bundleId;
            _installId = installId;
        }

        public BundleListResponse RetrieveBundleOfferList(OfferCriteriaBody body)
        {
            var url = string.Format("{0}/bundles/{1}/list?installId={2}", _hostUri, _bundleId, _installId);
            return Send<BundleListResponse>(url, SimpleJson.SerializeDynamic(body));
        }

        public OfferDetailResponse GetOfferDetails(string offerId)
        {
            var url = string.Format("{0}/bundles/{1}/details/{2}?installId={3}", _hostUri, _bundleId, offerId, _installId);
            return Send<OfferDetailResponse>(url, null);
        }

        /// <summary>
        /// Takes a complete URL, so no bundle or install id is added to it.
        /// </summary>
        public OfferDetailResponse RetrieveFallBackOfferDetail(string url)
        {
            return Send<OfferDetailResponse>(url, null);
        }

        private static T Send<T>(string url, string body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // A null body selects a GET through DownloadString; any other body, even an empty
                // one, is POSTed with a JSON content type.
                if (body == null)
                {
                    return SimpleJson.DeserializeObject<T>(client.DownloadString(url));
                }
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return SimpleJson.DeserializeObject<T>(client.UploadString(url, body));
            }
        }
    }
}
