/*
 * Reads and writes pharmacy patient records, including insurance and account links, through one
 * DatabaseAccess instance, taking every command text and parameter name from UiStrings methods.
 * GetPatientById and SearchPatients fill a DataTable and map its rows through MapFromRow.
 * SavePatient chooses between update and insert from the sign of PatientID and, after an insert,
 * stores the new key on the passed DTO. SanitizePatientForAudit is static and never touches the
 * database; it only formats a few fields of a DTO already in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppClasses.Pharmacy
{
    public class MelroliaPharmacyPatientService
    {
        /// <summary>
        /// One instance per service, reused by every query and save.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public PharmacyPatientDto GetPatientById(int patientId)
        {
            // Zero and negative ids return null without querying, just as an id with no matching
            // row does.
            if (patientId <= 0) return null;
            var dt = new DataTable();
            string sql = UiStrings.JHL();
            _db.GetData(sql, new[]
            {
                new MySqlParameter(UiStrings.JHl(), patientId),
            }, dt);
            if (dt.Rows.Count <= 0) return null;
            return MapFromRow(dt.Rows[0]);
        }

        public int SavePatient(PharmacyPatientDto patient)
        {
            if (patient == null) throw new ArgumentNullException(UiStrings.JHM());
            // Validation runs before any command is sent, so a DTO with a missing or
            // whitespace-only name leaves the database unchanged.
            if (string.IsNullOrWhiteSpace(patient.PatientName)) throw new InvalidOperationException(UiStrings.JHm());

            // A positive PatientID means update and return that id; zero or negative means insert
            // and take the generated key.
            if (patient.PatientID > 0)
            {
                string sqlUpdate = UiStrings.JHN();
                // Nullable fields fall back to DBNull so the column stores NULL. Coverage percent
                // and max limit have no fallback and are sent as they are, and IsActive goes as 1
                // or 0.
                _db.RunSql(sqlUpdate, new[]
                {
                    new MySqlParameter(UiStrings.JHl(), patient.PatientID),
                    new MySqlParameter(UiStrings.JHn(), patient.PatientName.Trim()),
                    new MySqlParameter(UiStrings.JHO(), patient.Gender ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHo(), patient.BirthDate ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.baD(), patient.Phone ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHP(), patient.NationalID ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.HkY(), patient.Address ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHp(), patient.ChronicDiseases ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHQ(), patient.Allergies ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHq(), patient.InsuranceCompanyID ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHR(), patient.InsuranceCardNo ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHr(), patient.InsuranceCoveragePercent),
                    new MySqlParameter(UiStrings.JHS(), patient.InsuranceMaxLimit),
                    new MySqlParameter(UiStrings.JHs(), patient.InsuranceExpiryDate ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHT(), patient.PatientAccountID ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.fpl(), patient.IsActive ? 1 : 0),
                });
                return patient.PatientID;
            }
            else
            {
                string sqlInsert = UiStrings.JHt();
                // The insert carries the same fields as the update except the id, which the
                // database generates and ExecuteInsertGetId returns as a long.
                long id = _db.ExecuteInsertGetId(sqlInsert, new[]
                {
                    new MySqlParameter(UiStrings.JHn(), patient.PatientName.Trim()),
                    new MySqlParameter(UiStrings.JHO(), patient.Gender ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHo(), patient.BirthDate ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.baD(), patient.Phone ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHP(), patient.NationalID ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.HkY(), patient.Address ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHp(), patient.ChronicDiseases ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHQ(), patient.Allergies ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHq(), patient.InsuranceCompanyID ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHR(), patient.InsuranceCardNo ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHr(), patient.InsuranceCoveragePercent),
                    new MySqlParameter(UiStrings.JHS(), patient.InsuranceMaxLimit),
                    new MySqlParameter(UiStrings.JHs(), patient.InsuranceExpiryDate ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHT(), patient.PatientAccountID ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.fpl(), patient.IsActive ? 1 : 0),
                });
                // The key is narrowed to int and written back, so the caller's object now holds
                // the stored id and saving it again takes the update path.
                patient.PatientID = (int)id;
                return patient.PatientID;
            }
        }

        public List<PharmacyPatientDto> SearchPatients(string query)
        {
            var list = new List<PharmacyPatientDto>();
            var dt = new DataTable();
            // A null or blank query becomes the UiStrings.lh() value alone; otherwise the trimmed
            // text is wrapped by it on both sides, so " sara " becomes lh() + "sara" + lh().
            string likeParam = string.IsNullOrWhiteSpace(query) ? UiStrings.lh() : UiStrings.lh() + query.Trim() + UiStrings.lh();
            string sql = UiStrings.JHU();
            _db.GetData(sql, new[]
            {
                new MySqlParameter(UiStrings.FEC(), likeParam),
            }, dt);
            foreach (DataRow r in dt.Rows)
            {
                list.Add(MapFromRow(r));
            }
            return list;
        }

        public static string SanitizePatientForAudit(PharmacyPatientDto patient)
        {
            if (patient == null) return string.Empty;
            // A null patient gives an empty string. Otherwise the id, name, card number and
            // coverage percent fill format arguments 0 to 3 of the UiStrings.JHu() template, in
            // that order.
            return string.Format(UiStrings.JHu(), patient.PatientID, patient.PatientName, patient.InsuranceCardNo, patient.InsuranceCoveragePercent);
        }

        /// <summary>
        /// Text columns holding DBNull become empty strings through DBNull.ToString. Birth date,
        /// insurance company, expiry date and account id are checked against DBNull and become null
        /// instead. Coverage percent, max limit, id and active flag are converted directly, so a
        /// NULL in any of them throws.
        /// </summary>
        private static PharmacyPatientDto MapFromRow(DataRow r)
        {
            // InsuranceCompanyName is read only when the result table has that column, so rows
            // without it still map and leave the name empty. SavePatient never sends it. IsActive
            // is true only for a stored 1.
            return new PharmacyPatientDto
            {
                PatientID = Convert.ToInt32(r[UiStrings.cFq()]),
                PatientName = r[UiStrings.ifW()]?.ToString() ?? string.Empty,
                Gender = r[UiStrings.JHV()]?.ToString() ?? string.Empty,
                BirthDate = r[UiStrings.JHv()] != DBNull.Value ? Convert.ToDateTime(r[UiStrings.JHv()]) : (DateTime?)null,
                Phone = r[UiStrings.ac()]?.ToString() ?? string.Empty,
                NationalID = r[UiStrings.fxl()]?.ToString() ?? string.Empty,
                Address = r[UiStrings.iW()]?.ToString() ?? string.Empty,
                ChronicDiseases = r[UiStrings.JHW()]?.ToString() ?? string.Empty,
                Allergies = r[UiStrings.JHw()]?.ToString() ?? string.Empty,
                InsuranceCompanyID = r[UiStrings.JHX()] != DBNull.Value ? Convert.ToInt32(r[UiStrings.JHX()]) : (int?)null,
                InsuranceCompanyName = r.Table.Columns.Contains(UiStrings.iGV()) ? r[UiStrings.iGV()]?.ToString() ?? string.Empty : string.Empty,
                InsuranceCardNo = r[UiStrings.iGK()]?.ToString() ?? string.Empty,
                InsuranceCoveragePercent = Convert.ToDecimal(r[UiStrings.iGL()]),
                InsuranceMaxLimit = Convert.ToDecimal(r[UiStrings.iGl()]),
                InsuranceExpiryDate = r[UiStrings.JHx()] != DBNull.Value ? Convert.ToDateTime(r[UiStrings.JHx()]) : (DateTime?)null,
                PatientAccountID = r[UiStrings.JHY()] != DBNull.Value ? Convert.ToInt32(r[UiStrings.JHY()]) : (int?)null,
                IsActive = Convert.ToInt32(r[UiStrings.tR()]) == 1,
            };
        }
    }
}
