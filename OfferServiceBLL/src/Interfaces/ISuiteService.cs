/*
 * Exposes a bundle's offer data, install data and theme, plus bool-returning display decisions.
 * Initialize takes the bundle configuration, host URI, running mode, bundle id and type, user type
 * and an admin-rights flag.
 */
using Shared.DataContracts.OfferServiceBLL.Interfaces;
using Shared.Common.Enums;
using Shared.DataContracts.OfferServiceBLL.Models;
using System.Collections.Generic;

namespace OfferServiceBLL.Interfaces
{
	public interface ISuiteService
    {
		IEnumerable<OfferInstallData> OfferInstallData { get; }
        string Theme { get; }
        bool AllowToShow(string offerId);
        List<OfferData> GetOfferData();
        void Initialize(IBundleConfig bundleConfig, string offerServiceHostUri,
            BundleRunningModeEnum bundleRunningMode, string bundleId, BundleType bundleType, 
            UserTypeEnum userType, bool requireAdminAccessRights);

        bool SetLastTimeOfferShown(string registryName);
    }
}
