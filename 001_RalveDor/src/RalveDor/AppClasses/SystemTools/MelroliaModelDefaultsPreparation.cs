/*
 * Adds default unit names and category names to the database for a chosen business type, then
 * flags the matching caches as stale if anything was inserted. EnsureModelDefaults takes a
 * process-wide lock, returns early when the database is not applied or the connection check fails,
 * and otherwise gets its name lists from GetDefaultUnitsForType and GetDefaultCategoriesForType.
 * For each name it runs a check query, and runs an insert only when the scalar result converts to
 * zero. Any exception is logged as a warning and not rethrown. The global alias lets every file in
 * the project refer to the service as DaqiqModelDefaultsService, and ModelDemoSummary is a
 * separate data holder with its lists already created.
 */
global using DaqiqModelDefaultsService = RalveDor.AppClasses.SystemTools.MelroliaModelDefaultsService;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.SystemTools
{
	/// <summary>
	/// Holds no state besides SyncLock; all members are static.
	/// </summary>
	public static class MelroliaModelDefaultsService
	{
		/// <summary>
		/// Static, so it serializes calls only within this process; without it, two concurrent
		/// calls could both get zero from the check for one name and both insert it.
		/// </summary>
		private static readonly object SyncLock = new object();

		/// <summary>
		/// Wraps one name; entries whose name is null or whitespace are skipped by
		/// EnsureModelDefaults, not rejected.
		/// </summary>
		public class DefaultUnitSpec
		{
			public string UnitName { get; set; }
		}

		public class DefaultCategorySpec
		{
			public string CategoryName { get; set; }
		}

		/// <summary>
		/// Failures never reach the caller: they are caught and logged. Inserts done before an
		/// exception are not undone here, so a failed call can leave only part of the defaults
		/// added.
		/// </summary>
		public static void EnsureModelDefaults(MelroliaBusinessType type)
		{
			lock (SyncLock)
			{
				// Checked before any connection is opened, so an unapplied database costs nothing.
				if (!DatabaseAccess.IsDatabaseApplied)
					return;

				try
				{
					// The using block disposes the connection on every exit path, including the
					// early return after a failed connection check.
					using (DatabaseAccess db = new DatabaseAccess())
					{
						if (!db.CheckConn())
							return;

						var unitsToCheck = GetDefaultUnitsForType(type);
						var catsToCheck = GetDefaultCategoriesForType(type);

						bool hasNewUnits = false;
						bool hasNewCats = false;

						foreach (var u in unitsToCheck)
						{
							// A blank name causes no query at all, so it is never inserted.
							if (string.IsNullOrWhiteSpace(u.UnitName)) continue;
							var queryCheck = UiStrings.khn();
							// Any non-zero result counts as present: 1 or 3 both skip the insert.
							// Convert.ToInt32 turns a null result into 0, so null also leads to an
							// insert.
							int exists = Convert.ToInt32(db.ExecuteScalar(queryCheck, new MySqlParameter[] {
								new MySqlParameter(UiStrings.ID(), u.UnitName) }));

							if (exists == 0)
							{
								var queryInsert = UiStrings.khO();
								db.RunSql(queryInsert, new MySqlParameter[] {
									new MySqlParameter(UiStrings.ID(), u.UnitName.Trim()) });
								// Only a flag is set here, so the cache is marked once after the
								// loop, not once per inserted name.
								hasNewUnits = true;
							}
						}

						foreach (var c in catsToCheck)
						{
							if (string.IsNullOrWhiteSpace(c.CategoryName)) continue;
							var queryCheck = UiStrings.kho();
							int exists = Convert.ToInt32(db.ExecuteScalar(queryCheck, new MySqlParameter[] {
								new MySqlParameter(UiStrings.cdl(), c.CategoryName) }));

							if (exists == 0)
							{
								var queryInsert = UiStrings.khP();
								db.RunSql(queryInsert, new MySqlParameter[] {
									new MySqlParameter(UiStrings.cdl(), c.CategoryName.Trim()) });
								hasNewCats = true;
							}
						}

						// Runs after both loops, so no cache is marked while inserts are still
						// pending. Units and categories are marked separately, and with no inserts
						// nothing is marked.
						if (hasNewUnits)
							MelroliaCacheInvalidationService.MarkUnitsDirty(UiStrings.khp());

						if (hasNewCats)
							MelroliaCacheInvalidationService.MarkItemCategoriesDirty(UiStrings.khp());
					}
				}
				catch (Exception ex)
				{
					// Logged at Warning severity under the Inventory category, and the method then
					// returns normally.
					MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, UiStrings.khQ(), null, UiStrings.khq(), UiStrings.khR(), null, null, null, MelroliaErrorSeverity.Warning);
				}
			}
		}

		/// <summary>
		/// Builds a new list on each call, so a caller that changes the list does not affect later
		/// calls. Counts: Tiles 8, General 6, every other listed type 7. All seven lists include
		/// UnknownUnitText.
		/// </summary>
		public static List<DefaultUnitSpec> GetDefaultUnitsForType(MelroliaBusinessType type)
		{
			switch (type)
			{
				case MelroliaBusinessType.Tiles:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.Kgt() },
						new DefaultUnitSpec { UnitName = UiStrings.khr() },
						new DefaultUnitSpec { UnitName = UiStrings.khS() },
						new DefaultUnitSpec { UnitName = UiStrings.KRb() },
						new DefaultUnitSpec { UnitName = UiStrings.khs() },
						new DefaultUnitSpec { UnitName = UiStrings.diN() },
						new DefaultUnitSpec { UnitName = UiStrings.khT() }
					};
				case MelroliaBusinessType.Pharmacy:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.KsI() },
						new DefaultUnitSpec { UnitName = UiStrings.kht() },
						new DefaultUnitSpec { UnitName = UiStrings.khU() },
						new DefaultUnitSpec { UnitName = UiStrings.khu() },
						new DefaultUnitSpec { UnitName = UiStrings.khV() },
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.khs() }
					};
				case MelroliaBusinessType.Restaurant:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.HPS() },
						new DefaultUnitSpec { UnitName = UiStrings.fjj() },
						new DefaultUnitSpec { UnitName = UiStrings.khv() },
						new DefaultUnitSpec { UnitName = UiStrings.khW() },
						new DefaultUnitSpec { UnitName = UiStrings.khw() },
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.khX() }
					};
				case MelroliaBusinessType.Manufacturing:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.KRb() },
						new DefaultUnitSpec { UnitName = UiStrings.khv() },
						new DefaultUnitSpec { UnitName = UiStrings.khx() },
						new DefaultUnitSpec { UnitName = UiStrings.khY() },
						new DefaultUnitSpec { UnitName = UiStrings.khy() },
						new DefaultUnitSpec { UnitName = UiStrings.khZ() }
					};
				case MelroliaBusinessType.Contracting:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.Kgt() },
						new DefaultUnitSpec { UnitName = UiStrings.khT() },
						new DefaultUnitSpec { UnitName = UiStrings.KRb() },
						new DefaultUnitSpec { UnitName = UiStrings.khz() },
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.kIA() },
						new DefaultUnitSpec { UnitName = UiStrings.kIa() }
					};
				case MelroliaBusinessType.Retail:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.KsI() },
						new DefaultUnitSpec { UnitName = UiStrings.khs() },
						new DefaultUnitSpec { UnitName = UiStrings.kIB() },
						new DefaultUnitSpec { UnitName = UiStrings.khv() },
						new DefaultUnitSpec { UnitName = UiStrings.khW() },
						new DefaultUnitSpec { UnitName = UiStrings.kIb() }
					};
				// Any enum value without its own case above gets the General list.
				case MelroliaBusinessType.General:
				default:
					return new List<DefaultUnitSpec>
					{
						new DefaultUnitSpec { UnitName = UiStrings.UnknownUnitText() },
						new DefaultUnitSpec { UnitName = UiStrings.lk() },
						new DefaultUnitSpec { UnitName = UiStrings.Kgt() },
						new DefaultUnitSpec { UnitName = UiStrings.khv() },
						new DefaultUnitSpec { UnitName = UiStrings.khs() },
						new DefaultUnitSpec { UnitName = UiStrings.HPi() }
					};
			}
		}

		/// <summary>
		/// Builds a new list on each call: five categories for each named type and four for General
		/// and the default. One name, kII, appears in both the Restaurant and Retail lists. It is
		/// checked again when defaults for the other type run, and is inserted only if that check
		/// returns zero.
		/// </summary>
		public static List<DefaultCategorySpec> GetDefaultCategoriesForType(MelroliaBusinessType type)
		{
			switch (type)
			{
				case MelroliaBusinessType.Tiles:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIC() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIc() },
						new DefaultCategorySpec { CategoryName = UiStrings.kID() },
						new DefaultCategorySpec { CategoryName = UiStrings.kId() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIE() }
					};
				case MelroliaBusinessType.Pharmacy:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIe() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIF() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIf() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIG() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIg() }
					};
				case MelroliaBusinessType.Restaurant:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIH() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIh() },
						new DefaultCategorySpec { CategoryName = UiStrings.kII() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIi() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIJ() }
					};
				case MelroliaBusinessType.Manufacturing:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIj() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIK() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIk() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIL() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIl() }
					};
				case MelroliaBusinessType.Contracting:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIM() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIm() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIN() },
						new DefaultCategorySpec { CategoryName = UiStrings.cxX() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIn() }
					};
				case MelroliaBusinessType.Retail:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIO() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIo() },
						new DefaultCategorySpec { CategoryName = UiStrings.kII() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIP() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIp() }
					};
				case MelroliaBusinessType.General:
				default:
					return new List<DefaultCategorySpec>
					{
						new DefaultCategorySpec { CategoryName = UiStrings.kIQ() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIq() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIR() },
						new DefaultCategorySpec { CategoryName = UiStrings.kIr() }
					};
			}
		}
	}

	/// <summary>
	/// Plain container, not filled anywhere in this file. Its lists start empty, so a fresh
	/// instance has no null lists unless a caller assigns null.
	/// </summary>
	public class ModelDemoSummary
	{
		public MelroliaBusinessType Type { get; set; }
		public string ModelTitle { get; set; }
		public string ModelIcon { get; set; }
		public List<string> Categories { get; set; } = new List<string>();
		public List<string> Units { get; set; } = new List<string>();
		public List<string> SampleItems { get; set; } = new List<string>();
		public List<string> Partners { get; set; } = new List<string>();
		public List<string> Transactions { get; set; } = new List<string>();
	}
}
