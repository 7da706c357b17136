/*
 * Declares the boolean checks applied to offers, covering offer data, user type, re-show delays,
 * text patterns, admin-only flags and registry keys. Each member returns only true or false, so
 * callers decide what a failed check means.
 */
using Shared.DataContracts.OfferServiceBLL.Interfaces;
using Shared.Common.Enums;

namespace OfferServiceBLL.Interfaces
{
	public interface IOfferValidatorService
    {
        bool IsSatisfyCriteria(IOfferData offerData, BundleType bundleType,UserTypeEnum userType, bool requireAdminAccessRights);
        bool IsSatisfyReShowDelay(int reShowDelay, string reShowDelayType, string registryName);
        bool IsSatisfyOfferTemplateFormat(string input, string pattern, OfferTemplateFormat format);
        bool IsSatisfyAdminOnly(bool adminOnly, UserTypeEnum userType);
        bool IsSatisfyInRegistry(string registryKey);
        bool IsOfferInstalled(string offerVerificationParam);
    }
}
