/*
 * Thrown with a caller-supplied message when a chart family change is refused.
 */
using System;
 
namespace RalveDor.AppClasses.Accounts.Chart
{
    public sealed class ChartFamilyChangeRefusedException : InvalidOperationException
    {
        public ChartFamilyChangeRefusedException(string message) : base(message)
        {
        }
    }
}
