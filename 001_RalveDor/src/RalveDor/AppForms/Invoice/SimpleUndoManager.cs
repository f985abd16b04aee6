/*
 * Keeps two stacks of full DataTable copies. SaveState pushes a copy and clears the redo stack.
 * Undo and Redo push the current table onto the opposite stack, then refill the caller's table
 * from the popped snapshot.
 */
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>Undo/redo of the invoice lines table by snapshots.</summary>
    public sealed class SimpleUndoManager
    {
        private readonly Stack<DataTable> _undo = new Stack<DataTable>();
        private readonly Stack<DataTable> _redo = new Stack<DataTable>();

        public void SaveState(DataTable lines)
        {
            if (lines == null) return;
            _undo.Push(lines.Copy());
            _redo.Clear();
        }

        public bool Undo(DataTable lines) => Restore(lines, _undo, _redo);

        public bool Redo(DataTable lines) => Restore(lines, _redo, _undo);

        private static bool Restore(DataTable lines, Stack<DataTable> from, Stack<DataTable> to)
        {
            if (lines == null || from.Count == 0) return false;
            to.Push(lines.Copy());
            DataTable snapshot = from.Pop();
            // The rows are replaced in place rather than swapping tables, so the caller's instance
            // and anything bound to it stay the same.
            lines.Clear();
            foreach (DataRow row in snapshot.Rows)
                lines.ImportRow(row);
            return true;
        }
    }
}
