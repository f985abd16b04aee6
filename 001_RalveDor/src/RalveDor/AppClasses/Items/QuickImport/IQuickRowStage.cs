using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// One piece of work applied to each row of a quick item import.
    public interface IQuickRowStage
    {
        /// A short stable name, used only in diagnostics and logs.
        string Name { get; }

        /// Called before the core row is posted, with the unit row the core save is about to write
        /// and the import row it came from.
        void PrepareUnitRow(DataRow unitRow, DataRow sourceRow);

        /// Checks a row before the core post.
        void Validate(QuickRowCheckContext ctx);

        /// Called after the core row has been posted.
        void AfterCorePosted(QuickRowSaveContext ctx);

        /// Undo its own post-core writes for one item unit, inside the given transaction.
        void ReverseOpeningArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId, int storeId);

        /// Undo the identity artifacts for the item/unit being rejected.
        void ReverseIdentityArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId);
    }
}
