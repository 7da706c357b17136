/*
 * Seeds the machine in the constructor, which xUnit runs before every test: uninstall entries, a
 * timestamp two days old, Chrome extension folders in two profiles, an existing file and a
 * notification file of offers already shown. Single validator checks are tested on their own.
 * IsSatisfyCriteria is tested once with an offer meeting every rule, and through Rejected with
 * offers that each break one rule and must fail with a log line naming that rule and the offer id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using OfferServiceBLL;
using OfferServiceBLL.Utilities;
using OfferServiceSDK.Model.DTO.Response;
using Shared.Common.Enums;
using Shared.DataContracts.OfferServiceSDK.Context;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The validator's rules against this machine's registry, folders and processes; the machine
    /// hive is the test run's own (MONO_REGISTRY_PATH).
    /// </summary>
    public class ValidatorRulesTests
    {
        /// <summary>
        /// The trailing backslash lets a subkey name be appended directly.
        /// </summary>
        private const string Uninstall = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static readonly string Extensions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
        private static readonly string ExistingFile = Path.Combine(Machine.Root, "present.txt");
        /// <summary>
        /// This is the test runner's own process, so it is running whenever the process rules are
        /// checked.
        /// </summary>
        private static readonly string RunningProcess = Process.GetCurrentProcess().ProcessName + ".exe";

        public ValidatorRulesTests()
        {
            var registry = Machine.Param.RegistryHelper;
            // photo has a DisplayName, nameless has only a Publisher, and zip sits under
            // WOW6432Node. Together they exercise name matching in both registry views and against
            // an entry with no name.
            registry.SetValue(Uninstall + "photo", "DisplayName", "Acme Photo Editor");
            registry.SetValue(Uninstall + "nameless", "Publisher", "Acme");
            registry.SetValue(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\zip", "DisplayName", "Old Zip Tool");
            // The delay rules read this value. Being two days old, it has passed a 1-day delay but
            // not a 3-day one.
            registry.SetValue(@"HKLM\Software\Tests", "Installed", Machine.SecondsAgo(TimeSpan.FromDays(2)));
            Directory.CreateDirectory(Path.Combine(Extensions, "Default", "Extensions", "defaultext"));
            // The extension rules see only Default, so otherext in Profile 2 fails
            // CheckExtensionRequired. IsOfferInstalled, by contrast, finds it.
            Directory.CreateDirectory(Path.Combine(Extensions, "Profile 2", "Extensions", "otherext"));
            File.WriteAllText(ExistingFile, "");
            // accepted is recorded as taken, so it is rejected as previously shown when the bundle
            // type is OfferIsShown. good has a shown record with frequency 1 that does not stop it
            // passing every rule.
            File.WriteAllText(Machine.NotificationFile,
                "{\"OffersShawn\":[{\"OfferId\":\"accepted\",\"IsAccepted\":true},{\"OfferId\":\"good\",\"Frequency\":1,\"LastShawn\":\"2020-01-01T00:00:00\"}]}");
        }

        [Fact]
        public void InstalledProgramsMatchByPartOfTheirName()
        {
            var validator = Machine.Validator;

            Assert.True(validator.IsSatisfyInRegistry("photo editor"));
            // Matching is a case-insensitive part of the display name, so the empty search also
            // matches.
            Assert.True(validator.IsSatisfyInRegistry("ZIP"));
            Assert.True(validator.IsSatisfyInRegistry(""));
            Assert.False(validator.IsSatisfyInRegistry("Not Installed"));
        }

        [Fact]
        public void OfferInstalledChecksProgramsAndExtensions()
        {
            var validator = Machine.Validator;

            // The part before || picks the check, and with no prefix the text is matched against
            // installed programs. A File prefix is not reported as installed even though the file
            // exists.
            Assert.True(validator.IsOfferInstalled("AddRemoveProgram||Acme Photo"));
            Assert.True(validator.IsOfferInstalled("Acme Photo"));
            Assert.True(validator.IsOfferInstalled("Extension||otherext"));
            Assert.False(validator.IsOfferInstalled("File||" + ExistingFile));
        }

        [Fact]
        public void ReShowDelayCountsFromTheLastTimeShown()
        {
            var validator = Machine.Validator;

            // SetLastTimeOfferShown stamps the current time, so 3 days have not elapsed.
            // Overwriting the value under LocalMachine\Software\ReShow Offer with a time 4 days
            // back lets the check pass, which shows where the stamp for a name is kept.
            Assert.True(OfferService.GetInstance(Machine.Param).SetLastTimeOfferShown("ReShow"));
            Assert.False(validator.IsSatisfyReShowDelay(3, "days", "ReShow"));
            Machine.Param.RegistryHelper.SetValue(@"LocalMachine\Software\ReShow Offer", "LastTimeOfferShown", Machine.SecondsAgo(TimeSpan.FromDays(4)));
            Assert.True(validator.IsSatisfyReShowDelay(3, "days", "ReShow"));
            // A full registry path to the two-day-old value fails a 3-day delay. A name never
            // shown, or null, passes at both 0 and 3 days.
            Assert.False(validator.IsSatisfyReShowDelay(3, "days", @"HKEY_LOCAL_MACHINE\Software\Tests\Installed"));
            Assert.True(validator.IsSatisfyReShowDelay(0, "days", "Shown Never"));
            Assert.True(validator.IsSatisfyReShowDelay(3, "days", "Shown Never"));
            Assert.True(validator.IsSatisfyReShowDelay(3, "days", null));
        }

        [Fact]
        public void ClientFiltersDelayComparesTheTimeSinceTheRegistryTimestamp()
        {
            var validator = Machine.Validator;

            // Against the two-day timestamp, Greater 1 passes while Greater 3 and Sooner 1 fail.
            // The never-written NeverSet entry does not stop the first case passing.
            Assert.True(validator.IsSatisfyClientFiltersDelay(Delays("Greater", "1")));
            Assert.False(validator.IsSatisfyClientFiltersDelay(Delays("Greater", "3")));
            Assert.False(validator.IsSatisfyClientFiltersDelay(Delays("Sooner", "1")));
        }

        [Fact]
        public void VirtualizationRequirementsFollowTheProcessor()
        {
            var validator = Machine.Validator;

            // None and Teleport pass regardless of the processor. The other two modes must agree
            // with VirtualizationHelper on this machine, so the test holds with or without
            // support.
            Assert.True(validator.IsSatisfyVirtualizationRequired("None"));
            Assert.True(validator.IsSatisfyVirtualizationRequired("Teleport"));
            Assert.Equal(VirtualizationHelper.IsProcessorVirtualizationSupported(), validator.IsSatisfyVirtualizationRequired("FullVirtualization"));
            Assert.Equal(VirtualizationHelper.IsHyperVEnabled(), validator.IsSatisfyVirtualizationRequired("HyperV"));
        }

        [Fact]
        public void OfferMeetingEveryRulePasses()
        {
            // CanInRegistry names an installed program and RegistryName a missing one. Delay,
            // Registries, Extensions, Files and Process point at items seeded in the constructor,
            // and the disk and memory minimums of 1 are trivially small.
            var offer = new BundleResponseDataOfferItems
            {
                OfferId = "good",
                CanInRegistry = "Photo",
                RegistryName = "Not Installed",
                AntiVirusInRegistry = "Any Antivirus",
                Delay = Delays("Greater", "1"),
                AdminOnly = true,
                Registries = Rule(true, @"HKLM\Software\Tests"),
                Extensions = Rule(true, "defaultext"),
                Files = Rule(true, ExistingFile),
                Process = Rule(true, RunningProcess),
                Virtualization = Rule(true, "None"),
                MinimumDiskRequired = 1,
                MinimumMemoryRequired = 1
            };

            Assert.True(Machine.Validator.IsSatisfyCriteria(Machine.Offer(offer), BundleType.OfferIsShown, UserTypeEnum.Admin, false));
        }

        [Fact]
        public void ProgramAntivirusAndAdminRulesReject()
        {
            Rejected("IsSatisfyCanInRegistry", new BundleResponseDataOfferItems { OfferId = "canIn", CanInRegistry = "Not Installed" });
            Rejected("IsSatisfyCannotInRegistry", new BundleResponseDataOfferItems { OfferId = "cannotIn", RegistryName = "Photo" });
            // The antivirus rule rejects here only because admin access rights are required. With
            // them off, the same value passes in OfferMeetingEveryRulePasses.
            Rejected("IsSatisfyAntiVirus", new BundleResponseDataOfferItems { OfferId = "antivirus", AntiVirusInRegistry = "Any Antivirus" }, requireAdminAccessRights: true);
            Rejected("IsSatisfyReShowDelayFromRegistry", new BundleResponseDataOfferItems { OfferId = "delay", Delay = Delays("Greater", "3") });
            // Rejected checks as a Standard user, which an admin-only offer refuses.
            Rejected("IsSatisfyAdminOnly", new BundleResponseDataOfferItems { OfferId = "admin", AdminOnly = true });
        }

        [Fact]
        public void RequiredAndExcludedItemsReject()
        {
            // Should true demands the item and false forbids it. A missing item therefore fails
            // each required check, and a present item fails each exclusion.
            Rejected("CheckRegistryKeyRequired", new BundleResponseDataOfferItems { OfferId = "key1", Registries = Rule(true, @"HKLM\Software\Missing") });
            Rejected("CheckRegistryKeyExclude", new BundleResponseDataOfferItems { OfferId = "key2", Registries = Rule(false, @"HKLM\Software\Tests") });
            Rejected("CheckExtensionRequired", new BundleResponseDataOfferItems { OfferId = "ext1", Extensions = Rule(true, "otherext") });
            Rejected("CheckExtensionExclude", new BundleResponseDataOfferItems { OfferId = "ext2", Extensions = Rule(false, "defaultext") });
            Rejected("CheckFileRequired", new BundleResponseDataOfferItems { OfferId = "file1", Files = Rule(true, ExistingFile + ".missing") });
            Rejected("CheckFileExclude", new BundleResponseDataOfferItems { OfferId = "file2", Files = Rule(false, ExistingFile) });
            Rejected("CheckProcessRequired", new BundleResponseDataOfferItems { OfferId = "process1", Process = Rule(true, "no-such-process") });
            Rejected("CheckProcessExclude", new BundleResponseDataOfferItems { OfferId = "process2", Process = Rule(false, RunningProcess) });
        }

        [Fact]
        public void ShownOffersAndMachineMinimumsReject()
        {
            Rejected("OfferPreviouslyShown", new BundleResponseDataOfferItems { OfferId = "accepted" }, BundleType.OfferIsShown);
            // long.MaxValue exceeds any real disk or memory size, so these minimums cannot be met.
            Rejected("MinimumDiskRequired", new BundleResponseDataOfferItems { OfferId = "disk", MinimumDiskRequired = long.MaxValue });
            Rejected("MinimumMemoryRequired", new BundleResponseDataOfferItems { OfferId = "memory", MinimumMemoryRequired = long.MaxValue });
        }

        /// <summary>
        /// The trailing comma in the expected log text stops an id from matching a longer id that
        /// starts with it, such as key1 within key10.
        /// </summary>
        private static void Rejected(string reason, BundleResponseDataOfferItems offer, BundleType bundleType = BundleType.Default, bool requireAdminAccessRights = false)
        {
            Assert.False(Machine.Validator.IsSatisfyCriteria(Machine.Offer(offer), bundleType, UserTypeEnum.Standard, requireAdminAccessRights));
            Assert.Contains("BundleOfferRejected: " + reason + ", " + offer.OfferId + ",", Machine.Log.ToString());
        }

        /// <summary>
        /// The first entry is the one under test. The second names a value never written, which the
        /// delay cases show does not decide the result.
        /// </summary>
        private static List<ClientFiltersDelay> Delays(string op, string days)
        {
            return new List<ClientFiltersDelay>
            {
                new ClientFiltersDelay { Registry = @"HKLM\Software\Tests\Installed", Operator = op, Value = days, Unit = "days" },
                new ClientFiltersDelay { Registry = @"HKLM\Software\Tests\NeverSet", Operator = "Less", Value = "0", Unit = "days" }
            };
        }

        /// <summary>
        /// Wraps one value in a single-entry rule list; should true makes it required and false
        /// excluded.
        /// </summary>
        private static List<OfferRuleOr<string>> Rule(bool should, string value)
        {
            return new List<OfferRuleOr<string>> { new OfferRuleOr<string> { Should = should, BeIn = new List<string> { value } } };
        }
    }
}
