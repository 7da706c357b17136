// Stand-in for the antivirus lookup through Windows Security Center, which these machines do not
// have: it reports no antivirus product.
using System.Collections.Generic;
using Shared.Common.Utilities.Interfaces;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace Shared.Common.Utilities
{
    public class AntivirusHelper : IAntivirusHelper
    {
        public List<AntiVirusData> GetAntiViruses()
        {
            return new List<AntiVirusData>();
        }
    }
}
