/*
 * Builds every helper once in a static constructor and exposes the parameter bags, the validator
 * and two small factories to all tests. Paths come from TEST_ROOT and the engine port from
 * OFFER_PORT. Test parallelization is turned off for the whole assembly, so the shared services,
 * log and notification file are used by one test at a time.
 */
using System;
using System.IO;
using DevLib.Utilities.ClientFiltersHelper;
using OfferServiceBLL;
using OfferServiceSDK.Model.DTO.Response;
using Shared.Common.Exceptions;
using Shared.Common.Services;
using Shared.Common.Utilities;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The helpers, param bags and validator joined as a caller joins them, once for the whole run:
    /// OfferService and SuiteService keep the param they are first given.
    /// </summary>
    internal static class Machine
    {
        /// <summary>
        /// Uses the system temp directory when TEST_ROOT is unset; the engine tests write served
        /// files under Root/data and read server.log from Root.
        /// </summary>
        public static readonly string Root = Environment.GetEnvironmentVariable("TEST_ROOT") ?? Path.GetTempPath();
        public static readonly string Host = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("OFFER_PORT");
        public static readonly string NotificationFile = Path.Combine(Root, "notification.json");
        /// <summary>
        /// Collects everything the LogWriter writes, so the log can be inspected in memory.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();
        public static readonly OfferServiceParam Param;
        public static readonly OfferValidatorParam ValidatorParam;

        /// <summary>
        /// The validator is created last because it takes the finished Param, and it is then stored
        /// in Param so that the services reach it from there.
        /// </summary>
        static Machine()
        {
            var logWriter = new LogWriter(Log);
            var registryHelper = new RegistryHelper();
            var enumHelper = new EnumHelper();
            var dateTimeProvider = new DateTimeProvider();
            var dateTimeConverter = new DateTimeConverter();
            Param = new OfferServiceParam
            {
                LogWriter = logWriter,
                EventService = new EventService(logWriter, "1.2.3"),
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
            ValidatorParam = new OfferValidatorParam
            {
                ExtensionScanner = new ExtensionScanner(),
                ProcessHelper = new ProcessHelper(),
                HardwareHelper = new HardwareHelper(),
                EnumHelper = enumHelper,
                AntivirusHelper = new AntivirusHelper(),
                NotificationBundleService = new NotificationBundleService(NotificationFile),
                DelayHelper = new DelayHelper(registryHelper, dateTimeProvider, dateTimeConverter, enumHelper)
            };
            Param.OfferValidatorService = new OfferValidatorService(Param, ValidatorParam);
        }

        /// <summary>
        /// Casts back to the concrete type; this holds because the static constructor stores an
        /// OfferValidatorService.
        /// </summary>
        public static OfferValidatorService Validator
        {
            get { return (OfferValidatorService)Param.OfferValidatorService; }
        }

        /// <summary>
        /// Converts the moment that lies age before now, in UTC, with the shared converter, so the
        /// result uses the same unit and epoch as the stored show times.
        /// </summary>
        public static double SecondsAgo(TimeSpan age)
        {
            return Param.DateTimeConverter.GetTotalSeconds(DateTime.UtcNow - age);
        }

        public static OfferData Offer(BundleResponseDataOfferItems item)
        {
            // Id is set after construction because the OfferData constructor does not copy it.
            return new OfferData(item, Param.ExceptionHandler, Param.EnumHelper) { Id = item.Id };
        }
    }
}
