/*
 * Defines the enumerations shared across the bundle and offer code.
 */
namespace Shared.Common.Enums
{
    public enum BundleType { Default, OfferIsShown }

    public enum UserTypeEnum { Standard, Admin }

    public enum BundleRunningModeEnum { Default, DontCallOfferEngine }

    public enum OfferTypeEnum { Offer, Suite }

    /// <summary>
    /// DelayHelper formats LocalMachine by name into registry paths, so renaming it breaks the hive
    /// match in RegistryHelper.GetRoot.
    /// </summary>
    public enum RegistryRootEnum { LocalMachine, X86, X64 }

    public enum VirtualizationTypeEnum { None, FullVirtualization, HyperV }

    public enum OfferTemplateFormat { Xml, Installer }

    public enum OfferRejectionReason { Unknown, Accepted, OfferNotClickedForOpen, ExclusionFilter, MaxShown, MaxAccepted, MaxDeclined }

    /// <summary>
    /// EnumHelper parses these names case-insensitively from filter text, so the names form the
    /// accepted operator vocabulary.
    /// </summary>
    public enum ClientFiltersDelayOperatorEnum { Equal, NotEqual, Greater, GreaterOrEqual, Less, LessOrEqual }
}
