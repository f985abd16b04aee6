using System;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Xunit;

// The tests share the program's process-wide session (AppSettings2, the database context), and Mono
// can crash loading assemblies from several test threads at once: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveDor.Tests
{
    /// <summary>
    /// The local MariaDB that db/schema.sql builds (MELROLIA_TEST_DB points elsewhere), handed to the
    /// program the way its start hands on the saved connection.
    /// </summary>
    internal static class TestDb
    {
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("MELROLIA_TEST_DB")
            ?? "Server=127.0.0.1;Port=3306;Database=melrolia;Uid=melrolia;Pwd=melrolia;CharSet=utf8mb4;AllowUserVariables=true";

        public static void Apply() => MelroliaDatabaseContext.Apply(ConnectionString, "tests");

        /// <summary>Runs one statement on a connection of its own and gives its first value.</summary>
        public static object Scalar(string sql, params MySqlParameter[] parameters)
        {
            using (var con = new MySqlConnection(ConnectionString))
            using (var cmd = new MySqlCommand(sql, con))
            {
                con.Open();
                cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Runs one statement on a connection of its own and gives the id it inserted.</summary>
        public static long Execute(string sql, params MySqlParameter[] parameters)
        {
            using (var con = new MySqlConnection(ConnectionString))
            using (var cmd = new MySqlCommand(sql, con))
            {
                con.Open();
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }
    }
}
