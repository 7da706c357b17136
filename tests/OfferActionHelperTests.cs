/*
 * Checks how OfferActionHelper evaluates dynamic actions. It calls the static method named in the
 * action with the offer id and compares the int result with the action's Value using its Operator.
 * Unresolvable names, unknown operators and actions without a method count as unsatisfied.
 * Actions.Count supplies a known result, the id's length, and counts its calls.
 */
using System.Collections.Generic;
using DevLib.Utilities.ClientFiltersHelper;
using Shared.Common.Utilities;
using Shared.DataContracts.OfferServiceSDK.Context;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The target of the dynamic actions below, named "Tests.Actions.Count".
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Static and shared across tests, so a test that checks the count resets it first.
        /// </summary>
        public static int Calls;

        public static int Count(string offerId, OfferActionDynamic action)
        {
            Calls++;
            return offerId.Length;
        }
    }

    public class OfferActionHelperTests
    {
        private readonly OfferActionHelper _helper = new OfferActionHelper(new EnumHelper(),
            Machine.Param.ExceptionHandler, new DateTimeProvider(), Machine.Param.LogWriter);

        private static OfferActionDynamic Action(string method, string op, string value)
        {
            return new OfferActionDynamic { Trigger = "show", Method = method, Unit = "1", Operator = op, Value = value };
        }

        [Fact]
        public void DynamicMethodResultIsComparedWithTheValue()
        {
            // Count("abcde") returns 5: 5 > 3 holds and 5 > 7 does not.
            Assert.True(_helper.IsSatisfy(Action("Tests.Actions.Count", "Greater", "3"), "abcde"));
            Assert.False(_helper.IsSatisfy(Action("Tests.Actions.Count", "Greater", "7"), "abcde"));
            // The action's Trigger is "show", so with "install" ExecuteAction returns true without
            // the failing 5 > 7 mattering, while with "show" it evaluates the action and returns
            // false.
            Assert.True(_helper.ExecuteAction(Action("Tests.Actions.Count", "Greater", "7"), "install", "abcde"));
            Assert.False(_helper.ExecuteAction(Action("Tests.Actions.Count", "Greater", "7"), "show", "abcde"));
        }

        [Fact]
        public void ListStopsAtTheFirstUnsatisfiedAction()
        {
            Actions.Calls = 0;
            var actions = new List<OfferActionBase> { Action("Tests.Actions.Count", "Less", "2"), Action("Tests.Actions.Count", "Less", "9") };

            // 5 < 2 fails, so evaluation stops before the second action and Count runs once; an
            // empty list is satisfied.
            Assert.False(_helper.IsSatisfy(actions, "abcde"));
            Assert.Equal(1, Actions.Calls);
            Assert.True(_helper.IsSatisfy(new List<OfferActionBase>(), "abcde"));
        }

        [Fact]
        public void BadMethodNamesAndOperatorsAreNotSatisfied()
        {
            // Names with an extra segment, a path separator or an unknown class do not resolve,
            // "Bigger" is not a known operator, and the last action has no method.
            Assert.False(_helper.IsSatisfy(Action("Tests.Actions.Count.Extra", "Greater", "3"), "abcde"));
            Assert.False(_helper.IsSatisfy(Action("sub/Tests.Actions.Count", "Greater", "3"), "abcde"));
            Assert.False(_helper.IsSatisfy(Action("Tests.Missing.Count", "Greater", "3"), "abcde"));
            Assert.False(_helper.IsSatisfy(Action("Tests.Actions.Count", "Bigger", "3"), "abcde"));
            Assert.False(_helper.IsSatisfy(new OfferActionBase { Trigger = "show", Unit = "1", Operator = "Greater", Value = "3" }, "abcde"));
        }
    }
}
