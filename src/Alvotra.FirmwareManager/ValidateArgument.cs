/*
 * Guard helpers that throw the standard argument exceptions, naming the offending parameter, when
 * a value is null, empty or out of range. On success they return nothing.
 */
using System;

namespace Alvotra.FirmwareManager
{
    public static class ValidateArgument
    {
        public static void IsNotNull(object argument, string paramName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// After null, only the empty string is rejected; whitespace such as " " passes.
        /// </summary>
        public static void IsNotEmpty(string argument, string paramName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(paramName);
            }

            if (argument.Length == 0)
            {
                throw new ArgumentException("The supplied parameter cannot be empty", paramName);
            }
        }

        /// <summary>
        /// Zero fails here: 0 and -3 both throw, while 1 passes.
        /// </summary>
        public static void IsGreaterThanZero(int argument, string paramName)
        {
            if (argument <= 0)
            {
                // The exception also carries the rejected value as ActualValue.
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than zero");
            }
        }

        /// <summary>
        /// The long overloads act the same way for values beyond the int range; for example,
        /// 5000000000 passes.
        /// </summary>
        public static void IsGreaterThanZero(long argument, string paramName)
        {
            if (argument <= 0)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than zero");
            }
        }

        /// <summary>
        /// Zero passes here, unlike IsGreaterThanZero; only values below zero throw.
        /// </summary>
        public static void IsNonNegative(int argument, string paramName)
        {
            if (argument < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than or equal to zero");
            }
        }

        public static void IsNonNegative(long argument, string paramName)
        {
            if (argument < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, argument, "The supplied parameter must be greater than or equal to zero");
            }
        }
    }
}
