/*
 * Checks two validator rules directly: whether an offer template string fits its declared format,
 * and whether an admin-only offer may be shown to a given user type.
 */
using Shared.Common.Enums;
using Xunit;

namespace Tests
{
    public class OfferValidatorServiceTests
    {
        [Fact]
        public void TemplateFormatNeedsEveryKeyForXml()
        {
            var validator = Machine.Validator;
            var keys = "data-render,Content,Buttons";

            // For Xml every comma-separated key must occur in the template, so dropping Buttons
            // fails. For Installer the keys are not required: a template holding none of them
            // passes, and only the empty string fails.
            Assert.True(validator.IsSatisfyOfferTemplateFormat("<div data-render><p id=Content/><p id=Buttons/></div>", keys, OfferTemplateFormat.Xml));
            Assert.False(validator.IsSatisfyOfferTemplateFormat("<div data-render><p id=Content/></div>", keys, OfferTemplateFormat.Xml));
            Assert.True(validator.IsSatisfyOfferTemplateFormat("<installer/>", keys, OfferTemplateFormat.Installer));
            Assert.False(validator.IsSatisfyOfferTemplateFormat("", keys, OfferTemplateFormat.Installer));
        }

        [Fact]
        public void AdminOnlyOffersNeedAnAdmin()
        {
            Assert.False(Machine.Validator.IsSatisfyAdminOnly(true, UserTypeEnum.Standard));
            Assert.True(Machine.Validator.IsSatisfyAdminOnly(true, UserTypeEnum.Admin));
            Assert.True(Machine.Validator.IsSatisfyAdminOnly(false, UserTypeEnum.Standard));
        }
    }
}
