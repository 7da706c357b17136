/*
 * Holds the host URL and the two file names of a fallback offer; all three are fixed at
 * construction and exposed as read-only properties.
 */
using Shared.DataContracts.OfferServiceBLL.Interfaces;

namespace OfferServiceBLL
{
    public class FallbackOffer : IFallBackOffer
    {
        public FallbackOffer(string hostUrl, string dataFileName, string dataDetailsFileName)
        {
            HostURL = hostUrl;
            DataFileName = dataFileName;
            DataDetailsFileName = dataDetailsFileName;
        }

        public string HostURL { get; }
        public string DataFileName { get; }
        public string DataDetailsFileName { get; }
    }
}
