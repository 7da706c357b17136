/*
 * Evaluates a filter as "result op value", either numerically or as a case-insensitive text match.
 * Both comparators take the same operator enum, and any operator a comparator does not handle
 * yields false.
 */
using System;
using System.Globalization;
using Shared.Common.Enums;

namespace DevLib.Comparator
{
    /// <summary>
    /// Compares a result with a filter value: true when "result op value" holds.
    /// </summary>
    public interface IClientFilterDynamicOperator
    {
        bool ProcessOperator(ClientFiltersDelayOperatorEnum op, string value, object result);
    }

    public class ClientFilterDynamicOperatorWithNumber : IClientFilterDynamicOperator
    {
        /// <summary>
        /// result is converted to decimal and value is parsed as an invariant decimal, so "2.5"
        /// works but a non-numeric value throws FormatException. Example: result 3.0, value "2.5"
        /// and Greater give true.
        /// </summary>
        public bool ProcessOperator(ClientFiltersDelayOperatorEnum op, string value, object result)
        {
            var left = Convert.ToDecimal(result, CultureInfo.InvariantCulture);
            var right = decimal.Parse(value, CultureInfo.InvariantCulture);
            switch (op)
            {
                case ClientFiltersDelayOperatorEnum.Equal:
                    return left == right;
                case ClientFiltersDelayOperatorEnum.NotEqual:
                    return left != right;
                case ClientFiltersDelayOperatorEnum.Greater:
                    return left > right;
                case ClientFiltersDelayOperatorEnum.GreaterOrEqual:
                    return left >= right;
                case ClientFiltersDelayOperatorEnum.Less:
                    return left < right;
                case ClientFiltersDelayOperatorEnum.LessOrEqual:
                    return left <= right;
            }
            return false;
        }
    }

    public class ClientFilterDynamicOperatorWithoutNumber : IClientFilterDynamicOperator
    {
        /// <summary>
        /// Compares the text of result with value ignoring case, so "Yes" equals "yes". Only Equal
        /// and NotEqual are handled; every ordering operator returns false.
        /// </summary>
        public bool ProcessOperator(ClientFiltersDelayOperatorEnum op, string value, object result)
        {
            var equal = string.Equals(Convert.ToString(result, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case ClientFiltersDelayOperatorEnum.Equal:
                    return equal;
                case ClientFiltersDelayOperatorEnum.NotEqual:
                    return !equal;
            }
            return false;
        }
    }
}
