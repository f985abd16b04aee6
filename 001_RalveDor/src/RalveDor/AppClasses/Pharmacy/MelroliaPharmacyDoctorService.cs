/*
 * Reads and writes pharmacy doctor records through one DatabaseAccess instance, taking every
 * command text and parameter name from UiStrings methods. The list, lookup and search methods each
 * fill a fresh DataTable and turn every row into a PharmacyDoctorDto through MapFromRow.
 * SaveDoctor sends either an update or an insert, depending on whether the DTO already has a
 * positive DoctorID. After an insert it writes the generated key back into the same DTO, so a
 * later SaveDoctor call on that object updates the record instead of inserting it again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppClasses.Pharmacy
{
    public class MelroliaPharmacyDoctorService
    {
        /// <summary>
        /// Created with the service and shared by every method; each call passes its own command
        /// text, parameters and DataTable.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public List<PharmacyDoctorDto> GetActiveDoctors()
        {
            var list = new List<PharmacyDoctorDto>();
            var dt = new DataTable();
            // No parameters are passed, so any filtering comes from the command text alone; an
            // empty result gives an empty list, never null.
            _db.GetData(UiStrings.JHF(), null, dt);
            foreach (DataRow r in dt.Rows)
            {
                list.Add(MapFromRow(r));
            }
            return list;
        }

        public PharmacyDoctorDto GetDoctorById(int doctorId)
        {
            // Zero and negative ids return null without a database call, the same result as an id
            // with no matching row.
            if (doctorId <= 0) return null;
            var dt = new DataTable();
            _db.GetData(UiStrings.JHf(), new[]
            {
                new MySqlParameter(UiStrings.JHG(), doctorId),
            }, dt);
            if (dt.Rows.Count <= 0) return null;
            // If several rows come back, only the first is mapped.
            return MapFromRow(dt.Rows[0]);
        }

        public int SaveDoctor(PharmacyDoctorDto doctor)
        {
            if (doctor == null) throw new ArgumentNullException(UiStrings.JHg());
            // Both checks run before any database work, so a rejected DTO leaves the table
            // untouched; the name is trimmed only in the parameter, not in the DTO.
            if (string.IsNullOrWhiteSpace(doctor.DoctorName)) throw new InvalidOperationException(UiStrings.JHH());

            // A positive DoctorID marks an existing record, which is updated and its id returned
            // unchanged; zero or negative marks a new one, which is inserted.
            if (doctor.DoctorID > 0)
            {
                string sqlUpdate = UiStrings.JHh();
                // Null optional strings are sent as DBNull so the columns store NULL, and IsActive
                // is sent as 1 or 0.
                _db.RunSql(sqlUpdate, new[]
                {
                    new MySqlParameter(UiStrings.JHG(), doctor.DoctorID),
                    new MySqlParameter(UiStrings.JHI(), doctor.DoctorName.Trim()),
                    new MySqlParameter(UiStrings.JHi(), doctor.Specialty ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHJ(), doctor.LicenseNo ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.baD(), doctor.Phone ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHj(), doctor.ClinicAddress ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.BZf(), doctor.Notes ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.fpl(), doctor.IsActive ? 1 : 0),
                });
                return doctor.DoctorID;
            }
            else
            {
                string sqlInsert = UiStrings.JHK();
                long id = _db.ExecuteInsertGetId(sqlInsert, new[]
                {
                    new MySqlParameter(UiStrings.JHI(), doctor.DoctorName.Trim()),
                    new MySqlParameter(UiStrings.JHi(), doctor.Specialty ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHJ(), doctor.LicenseNo ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.baD(), doctor.Phone ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.JHj(), doctor.ClinicAddress ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.BZf(), doctor.Notes ?? (object)DBNull.Value),
                    new MySqlParameter(UiStrings.fpl(), doctor.IsActive ? 1 : 0),
                });
                // ExecuteInsertGetId returns a long, which is narrowed to int to fit DoctorID
                // before it is stored on the caller's object.
                doctor.DoctorID = (int)id;
                return doctor.DoctorID;
            }
        }

        public List<PharmacyDoctorDto> SearchDoctors(string query)
        {
            var list = new List<PharmacyDoctorDto>();
            var dt = new DataTable();
            // A null or blank query becomes the UiStrings.lh() value alone; otherwise the trimmed
            // query is wrapped by that value on both sides, so "  ali " becomes lh() + "ali" +
            // lh().
            string likeParam = string.IsNullOrWhiteSpace(query) ? UiStrings.lh() : UiStrings.lh() + query.Trim() + UiStrings.lh();
            string sql = UiStrings.JHk();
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

        /// <summary>
        /// Text columns holding DBNull come out as empty strings, because DBNull.ToString returns
        /// an empty string, so mapped doctors never carry null text. The id and active columns go
        /// through Convert.ToInt32, which throws on DBNull. IsActive is true only for a stored 1,
        /// so a stored 2 reads as inactive.
        /// </summary>
        private static PharmacyDoctorDto MapFromRow(DataRow r)
        {
            return new PharmacyDoctorDto
            {
                DoctorID = Convert.ToInt32(r[UiStrings.cFp()]),
                DoctorName = r[UiStrings.ifv()]?.ToString() ?? string.Empty,
                Specialty = r[UiStrings.iGp()]?.ToString() ?? string.Empty,
                LicenseNo = r[UiStrings.iGQ()]?.ToString() ?? string.Empty,
                Phone = r[UiStrings.ac()]?.ToString() ?? string.Empty,
                ClinicAddress = r[UiStrings.iGR()]?.ToString() ?? string.Empty,
                Notes = r[UiStrings.HA()]?.ToString() ?? string.Empty,
                IsActive = Convert.ToInt32(r[UiStrings.tR()]) == 1,
            };
        }
    }
}
