/*
 * Supplies mutable concrete implementations of the two parameter interfaces, holding whatever
 * services the composing code assigns. Nothing is checked for null, so any property a consumer
 * dereferences must be set first. SuiteService, for instance, calls ExceptionHandler, EnumHelper
 * and OfferValidatorService directly.
 */
using OfferServiceBLL.Interfaces;
using Shared.Common.Exceptions;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.LowLevelComponents.Interfaces;

namespace OfferServiceBLL
{
    public class OfferServiceParam : IOfferServiceParam
    {
        /// <summary>
        /// These six properties are not among the nine that IOfferServiceParam declares in its own
        /// body; the nine that follow mirror that list one to one.
        /// </summary>
        public ILogWriter LogWriter { get; set; }
        public IEventService EventService { get; set; }
        public IRegistryHelper RegistryHelper { get; set; }
        public ISystemService SystemService { get; set; }
        public IDateTimeProvider DateTimeProvider { get; set; }
        public IDateTimeConverter DateTimeConverter { get; set; }
        public IOSArchitectureHelper OSArchitectureHelper { get; set; }
        public IBrowserHelper BrowserHelper { get; set; }
        public IOSAgeHelper OSAgeHelper { get; set; }
        public IWebRequestHelper WebRequestHelper { get; set; }
        public IExceptionHandler ExceptionHandler { get; set; }
        public IEnumHelper EnumHelper { get; set; }
        public IOfferValidatorService OfferValidatorService { get; set; }
        public IBundleStatusService BundleStatusService { get; set; }
        public IRandomHelper RandomHelper { get; set; }
    }

    /// <summary>
    /// Each property is set independently. DelayHelper is the piece that evaluates
    /// registry-timestamp delay filters.
    /// </summary>
    public class OfferValidatorParam : IOfferValidatorParam
    {
        public IExtensionScanner ExtensionScanner { get; set; }
        public IProcessHelper ProcessHelper { get; set; }
        public IHardwareHelper HardwareHelper { get; set; }
        public IEnumHelper EnumHelper { get; set; }
        public IAntivirusHelper AntivirusHelper { get; set; }
        public INotificationBundleService NotificationBundleService { get; set; }
        public IDelayHelper DelayHelper { get; set; }
    }
}
