/*
 * Evaluates offer actions by calling a static method named in a dynamic action through reflection,
 * then comparing what it returns against the action's operator and value. ExecuteAction and the
 * list overload of IsSatisfy both lead into the single-action IsSatisfy. That method resolves and
 * invokes the target through ActionDynamicExecuteMethod. It then picks a numeric or non-numeric
 * operator from the action's Unit and parses the Operator string into an enum. Any exception along
 * this path makes the action count as unsatisfied.
 */
using DevLib.Comparator;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceSDK.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DevLib.Utilities.ClientFiltersHelper
{
    public class OfferActionHelper : IOfferActionHelper
    {
        private readonly IEnumHelper _enumHelper;
        private readonly IExceptionHandler _exceptionHandler;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ILogWriter _logWriter;

        /// <summary>
        /// Dependencies are stored as given. The enum helper converts operator strings, and the
        /// exception handler and log writer report a failed conversion.
        /// </summary>
        public OfferActionHelper(
            IEnumHelper enumHelper,
            IExceptionHandler exceptionHandler,
            IDateTimeProvider dateTimeProvider,
            ILogWriter logWriter)
        {
            _enumHelper = enumHelper;
            _exceptionHandler = exceptionHandler;
            _dateTimeProvider = dateTimeProvider;
            _logWriter = logWriter;
        }

        /// <summary>
        /// Resolves "Class.Method" against the executing assembly's types, or
        /// "Assembly.Class.Method" against Assembly.dll in the executing assembly's folder, and
        /// invokes that method with (offerId, dynamicAction). Classes match by simple type name,
        /// and the first hit wins. Any other segment count leaves the type null, so the final call
        /// throws and the caller treats the action as unsatisfied.
        /// </summary>
        private object ActionDynamicExecuteMethod(string methodName, string offerId, OfferActionDynamic dynamicAction)
        {
            Type classTypeInAssembly = null;
            string assemblyName = string.Empty;
            string className = string.Empty;
            string runMethodName = string.Empty;

            var split = methodName.Split('.');

            switch (split.Length)
            {
                //Class and method --> search in executing assembly
                case 2:
                    className = split[0];
                    runMethodName = split[1];
                    classTypeInAssembly = Assembly.GetExecutingAssembly().GetTypes().FirstOrDefault(t => t.Name == className);
                    break;

                //All 3 element --> search in specific assembly
                case 3:
                    assemblyName = split[0];
                    className = split[1];
                    runMethodName = split[2];
                    // Empty assembly names, or names containing path separators or other invalid
                    // file-name characters, return a boxed false. The caller then feeds that value
                    // to the operator as if the method had returned it.
                    if (string.IsNullOrEmpty(assemblyName) || assemblyName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        return false;
                    }

                    string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string path = Path.Combine(baseDirectory, assemblyName) + ".dll";
                    // The resolved file must sit directly in the base directory, compared
                    // case-insensitively after both paths are normalized, and it must exist. For
                    // example, base C:\app and "Rules" give C:\app\Rules.dll, which passes only if
                    // that file is present.
                    if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(path))
                    {
                        return false;
                    }

                    var types = Assembly.LoadFrom(path).GetTypes();
                    classTypeInAssembly = types.FirstOrDefault(t => t.Name == className);
                    break;

                default:
                    break;
            }

            var args = new object[] { offerId, dynamicAction };

            //null --> static Method
            return classTypeInAssembly.GetMethod(runMethodName).Invoke(null, args);
        }

        /// <summary>
        /// Only actions whose Trigger equals eventType (case-sensitive) are evaluated; any other
        /// action reports true and never blocks.
        /// </summary>
        public bool ExecuteAction(OfferActionBase action, String eventType, string offerId)
        {
            if (action.Trigger == eventType)
            {
                if (!IsSatisfy(action, offerId))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Null or empty lists count as satisfied. Otherwise evaluation stops at the first
        /// unsatisfied action and returns false, else true.
        /// </summary>
        public bool IsSatisfy(List<OfferActionBase> actions, string offerId)
        {
            if (actions == null || actions.Count == 0)
            {
                return true;
            }

            var decision = true;
            foreach (var action in actions)
            {
                decision = IsSatisfy(action, offerId);
                if (!decision) break;
            }

            return decision;
        }

        /// <summary>
        /// Only OfferActionDynamic instances can pass. Other action kinds, and any exception from
        /// reflection, operator lookup or comparison, yield false.
        /// </summary>
        public bool IsSatisfy(OfferActionBase action, string offerId)
        {
            try
            {
                object actionDynamicResult;

                var actionDynamic = action as OfferActionDynamic;
                if (actionDynamic != null)
                {
                    actionDynamicResult = ActionDynamicExecuteMethod(actionDynamic.Method, offerId, actionDynamic);
                }
                else
                {
                    return false;
                }

                IClientFilterDynamicOperator checker = GetTypeOperator(action.Unit);

                var operatorEnum = GetEnumFromString<ClientFiltersDelayOperatorEnum>(action.Operator);

                return checker.ProcessOperator(operatorEnum, action.Value, actionDynamicResult);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// If the enum helper fails to convert the string, this logs the type, input and exception
        /// details, then returns whatever value the helper left, starting from default(T); nothing
        /// is thrown to the caller.
        /// </summary>
        protected virtual T GetEnumFromString<T>(string item)
        {
            var exceptionDynamicOperator = new Exception();
            T enumDynamicOperator = default(T);

            bool resultDynamicOperator = _enumHelper.ConvertToEnum(item, default(T), ref enumDynamicOperator, ref exceptionDynamicOperator);
            if (!resultDynamicOperator)
            {
                var exceptionOperatorDescription = _exceptionHandler.GetExceptionDetails(exceptionDynamicOperator);
                _logWriter.ErrorFormat("Offer Delay {0} [{1}] is not implemented.\n{2}", typeof(T), item, exceptionOperatorDescription);
            }

            return enumDynamicOperator;
        }

        private IClientFilterDynamicOperator GetTypeOperator(string unitName)
        {
            decimal number;

            // decimal.TryParse follows the current culture. For example, "30" selects the numeric
            // operator and "days" selects the non-numeric one.
            if (decimal.TryParse(unitName, out number))
            {
                return new ClientFilterDynamicOperatorWithNumber();
            }

            return new ClientFilterDynamicOperatorWithoutNumber();
        }
    }
}
