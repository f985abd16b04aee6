using System;
 
namespace RalveDor.AppClasses.Accounts.Chart
{
    public sealed class ChartFamilyActivationRequiredException : InvalidOperationException
    {
        /// <summary>
        /// The message uses ChartFamilyService.Title, while Family keeps the raw value so callers
        /// can activate it.
        /// </summary>
        public ChartFamilyActivationRequiredException(string family)
            : base("The " + ChartFamilyService.Title(family) + " chart has not been recorded for this client.")
        {
            Family = family;
        }
 
        /// <summary>The family that must be activated before the account can be created.</summary>
        public string Family
        {
            get;
        }
    }
}
