/*
 * Defines two dependency bundles, one for the helpers an offer service draws on and one for the
 * helpers an offer validator needs. Both are plain get/set property sets, so a caller fills them
 * in before passing them on.
 */
using Shared.Common.Exceptions;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.DataContracts.LowLevelComponents.Interfaces;

namespace OfferServiceBLL.Interfaces
{
    /// <summary>
    /// Extends IServiceParam with nine helpers used for offer handling.
    /// </summary>
    public interface IOfferServiceParam : IServiceParam
    {
        IOSArchitectureHelper OSArchitectureHelper { get; set; }
        IBrowserHelper BrowserHelper { get; set; }
        IOSAgeHelper OSAgeHelper { get; set; }
        IWebRequestHelper WebRequestHelper { get; set; }
        IExceptionHandler ExceptionHandler { get; set; }
        IEnumHelper EnumHelper { get; set; }
        IOfferValidatorService OfferValidatorService { get; set; }
        IBundleStatusService BundleStatusService { get; set; }
        IRandomHelper RandomHelper { get; set; }
    }

    /// <summary>
    /// Gathers the checks a validator can run: installed extensions, running processes, hardware,
    /// antivirus products, notification data and registry-based delays.
    /// </summary>
    public interface IOfferValidatorParam
    {
        IExtensionScanner ExtensionScanner { get; set; }
        IProcessHelper ProcessHelper { get; set; }
        IHardwareHelper HardwareHelper { get; set; }
        IEnumHelper EnumHelper { get; set; }
        IAntivirusHelper AntivirusHelper { get; set; }
        INotificationBundleService NotificationBundleService { get; set; }
        IDelayHelper DelayHelper { get; set; }
    }
}
