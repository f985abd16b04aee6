/*
 * Plain data holders for recipe import. A RecipeDraft describes one parent item unit, with its
 * name, output quantity and component lines, each line carrying a quantity, a waste percentage and
 * a free flag. RecipeImportResult holds the saved, created, updated and skipped counters and the
 * message lists. Lines, Errors and Warnings start as empty lists, not null.
 */
using System.Collections.Generic;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.QuickImport
{
    public sealed class RecipeDraft
    {
        public string ParentKey { get; set; }

        public int ParentItemUnitId { get; set; }
        public string Name { get; set; }
        public decimal OutputQty { get; set; }
        public List<RecipeLineDraft> Lines { get; set; } = new List<RecipeLineDraft>();
    }

    public sealed class RecipeLineDraft
    {
        public string ComponentKey { get; set; }

        public int ComponentItemUnitId { get; set; }
        public decimal Qty { get; set; }
        public decimal WastePct { get; set; }
        public bool IsFree { get; set; }
    }

    public sealed class RecipeImportResult
    {
        public int Saved { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
