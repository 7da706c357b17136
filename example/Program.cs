/*
 * Wires one set of helper objects into the two parameter bags, builds the validator from both, and
 * then drives OfferService through initialize, fetch and per-offer checks. The validator takes the
 * finished OfferServiceParam, so it is created after the bag and stored back into it before
 * GetInstance is called. Logs go to example.log and the notification data to notification.json,
 * both in the working directory.
 */
using System;
using System.IO;
using DevLib.Utilities.ClientFiltersHelper;
using OfferServiceBLL;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Services;
using Shared.Common.Utilities;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace Example
{
    /// <summary>
    /// Does a caller's part: joins the helpers, asks the offer engine at the URL given as the first
    /// argument for the bundle "demo", and prints the offers and whether each may be shown.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Expects the engine URL as args[0]; with no arguments the index throws
        /// IndexOutOfRangeException before anything is fetched.
        /// </summary>
        private static void Main(string[] args)
        {
            var logWriter = new LogWriter(new StreamWriter("example.log"));
            // The registry helper, enum helper, clock and date converter are each created once and
            // passed to several helpers below, so all of those helpers share the same instances.
            var registryHelper = new RegistryHelper();
            var enumHelper = new EnumHelper();
            var dateTimeProvider = new DateTimeProvider();
            var dateTimeConverter = new DateTimeConverter();
            var param = new OfferServiceParam
            {
                LogWriter = logWriter,
                EventService = new EventService(logWriter, "1.0"),
                RegistryHelper = registryHelper,
                SystemService = new SystemService(),
                DateTimeProvider = dateTimeProvider,
                DateTimeConverter = dateTimeConverter,
                OSArchitectureHelper = new OSArchitectureHelper(),
                BrowserHelper = new BrowserHelper(registryHelper),
                OSAgeHelper = new OSAgeHelper(registryHelper, dateTimeProvider, dateTimeConverter),
                WebRequestHelper = new WebRequestHelper(),
                ExceptionHandler = new ExceptionHandler(logWriter),
                EnumHelper = enumHelper,
                BundleStatusService = new BundleStatusService(),
                RandomHelper = new RandomHelper()
            };
            param.OfferValidatorService = new OfferValidatorService(param, new OfferValidatorParam
            {
                ExtensionScanner = new ExtensionScanner(),
                ProcessHelper = new ProcessHelper(),
                HardwareHelper = new HardwareHelper(),
                EnumHelper = enumHelper,
                AntivirusHelper = new AntivirusHelper(),
                NotificationBundleService = new NotificationBundleService("notification.json"),
                DelayHelper = new DelayHelper(registryHelper, dateTimeProvider, dateTimeConverter, enumHelper)
            });

            var service = OfferService.GetInstance(param);
            // The same URL serves as engine host and fallback host; the engine tests show fallback
            // files read from <fallback host>/fallback/<bundle>/, with "offers.json" as the list
            // and "details-@.json" as the detail file, where @ stands for an offer's Id.
            service.Initialize(new BundleConfig(), args[0], args[0], "offers.json", "details-@.json",
                BundleRunningModeEnum.Default, "demo", BundleType.Default, UserTypeEnum.Standard, false);

            // Returns the offers that passed the rules, already carrying their details, which is
            // why the template flag printed below can be true.
            var offers = service.GetOfferData();
            foreach (var offer in offers)
            {
                Console.WriteLine("{0} {1} {2} template={3}", offer.Id, offer.OfferId, offer.OfferType, offer.OfferTemplate != null);
            }
            foreach (var offer in offers)
            {
                // Asks by Id, the per-item key, not by OfferId.
                Console.WriteLine("AllowToShow({0}) = {1}", offer.Id, service.AllowToShow(offer.Id));
            }
            // The suite test reads a time stored this way back through
            // DelayHelper.GetLastTimeOfferShown.
            Console.WriteLine("SetLastTimeOfferShown(Demo) = {0}", service.SetLastTimeOfferShown("Demo"));
        }
    }
}
