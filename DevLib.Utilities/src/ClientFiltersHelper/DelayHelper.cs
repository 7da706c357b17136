/*
 * Decides whether every delay filter in a list holds. It reads a Unix-seconds timestamp from the
 * registry, turns the time since then into the filter's unit, and compares that number with the
 * filter's value. IsSatisfy drives the loop: GetTimeStampFromRegistry splits a full path into key
 * and value name, ReadSeconds fetches and converts the value, InUnit scales the elapsed TimeSpan,
 * and ClientFilterDynamicOperatorWithNumber does the comparison. GetLastTimeOfferShown reads a
 * fixed value name under a per-name offer key through the same ReadSeconds helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DevLib.Comparator;
using Shared.Common.Enums;
using Shared.Common.Utilities.Interfaces;
using Shared.DataContracts.OfferServiceSDK.Context;

namespace DevLib.Utilities.ClientFiltersHelper
{
    public class DelayHelper : IDelayHelper
    {
        private readonly IRegistryHelper _registryHelper;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IDateTimeConverter _dateTimeConverter;
        private readonly IEnumHelper _enumHelper;

        public DelayHelper(IRegistryHelper registryHelper, IDateTimeProvider dateTimeProvider, IDateTimeConverter dateTimeConverter, IEnumHelper enumHelper)
        {
            _registryHelper = registryHelper;
            _dateTimeProvider = dateTimeProvider;
            _dateTimeConverter = dateTimeConverter;
            _enumHelper = enumHelper;
        }

        /// <summary>
        /// Returns true for a null or empty list and skips filters whose registry value is absent.
        /// The first filter with an unparsable operator or a failed comparison returns false.
        /// Example: a timestamp 7200 seconds old with unit "hours", operator "Greater" and value
        /// "1" gives 2 &gt; 1, so that filter passes.
        /// </summary>
        public bool IsSatisfy(List<ClientFiltersDelay> delays)
        {
            if (delays == null)
            {
                return true;
            }

            var comparator = new ClientFilterDynamicOperatorWithNumber();
            foreach (var delay in delays)
            {
                var timeStamp = GetTimeStampFromRegistry(delay.Registry);
                // -1 is the not-found marker from ReadSeconds, so a filter whose timestamp is
                // missing, or is stored as -1, is skipped rather than failed.
                if (timeStamp == -1)
                {
                    continue;
                }

                ClientFiltersDelayOperatorEnum op;
                if (!_enumHelper.ConvertToEnum(delay.Operator, ClientFiltersDelayOperatorEnum.Equal, out op))
                {
                    return false;
                }

                // This is now minus the stored instant; with the shown DateTimeProvider and
                // DateTimeConverter both sides are UTC.
                var elapsed = _dateTimeProvider.GetDateTime() - _dateTimeConverter.GetDateTime(timeStamp);
                if (!comparator.ProcessOperator(op, delay.Value, InUnit(elapsed, delay.Unit)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The path must contain a backslash. Everything before the last one is the key and the
        /// rest is the value name, so "HKCU\Software\X\Stamp" reads value "Stamp" of key
        /// "HKCU\Software\X".
        /// </summary>
        public double GetTimeStampFromRegistry(string registryPath)
        {
            var split = registryPath.LastIndexOf('\\');
            return ReadSeconds(registryPath.Substring(0, split), registryPath.Substring(split + 1));
        }

        public double GetLastTimeOfferShown(string registryName)
        {
            // Builds "LocalMachine\Software\<name> Offer"; the enum formats by name as
            // "LocalMachine", which RegistryHelper.GetRoot accepts as a hive.
            return ReadSeconds(string.Format("{0}\\Software\\{1} Offer", RegistryRootEnum.LocalMachine, registryName), "LastTimeOfferShown");
        }

        private double ReadSeconds(string keyPath, string valueName)
        {
            var value = _registryHelper.GetValue(keyPath, valueName);
            // Invariant culture makes text such as "1.5" parse the same on every locale, matching
            // RegistryHelper.SetValue, which stores values as invariant strings.
            return value == null ? -1 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unit names are matched case-sensitively, and any other unit throws ArgumentException out
        /// of IsSatisfy. Weeks are TotalDays / 7, so 10.5 days gives 1.5.
        /// </summary>
        private static double InUnit(TimeSpan elapsed, string unit)
        {
            switch (unit)
            {
                case "seconds":
                    return elapsed.TotalSeconds;
                case "minutes":
                    return elapsed.TotalMinutes;
                case "hours":
                    return elapsed.TotalHours;
                case "days":
                    return elapsed.TotalDays;
                case "weeks":
                    return elapsed.TotalDays / 7;
            }
            throw new ArgumentException("Unknown delay unit: " + unit);
        }
    }
}
