/*
 * Pairs a home tab summary with its capture time.
 */
using System;
using RalveDor.Classes;

namespace App
{
    internal sealed class HomeTabSnapshot
    {
        public DateTime CreatedAt { get; set; }
        public HomeTabSummaryDto Data { get; set; }
    }
}
