/*
 * Saves a batch of works by calling one stored procedure once per item over a single connection,
 * which is opened once and closed when the method ends. The loop opens no transaction of its own.
 * So rows written before a failing call remain, the rest are skipped, and the error is printed and
 * rethrown.
 */
using Jalronor.PeerReview.OrcidDataManagement.Model;
using Jalronor.PeerReview.OrcidDataManagement.Utility;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace Jalronor.PeerReview.OrcidDataManagement.Repository
{
    internal class ManuscriptRepository
    {
        /// <summary>
        /// Copied from the static configuration when the repository is constructed.
        /// </summary>
        private string _connectionString = DBConnection.connection;
        public void AddManuscript(List<DtoManuscript> dtos)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                try
                {
                    foreach (var dto in dtos)
                    {
                        using (var cmd = new SqlCommand("spInserWorks", conn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@OrcidId", dto.OrcidId);
                            cmd.Parameters.AddWithValue("@Title", dto.Title);
                            // Contributors are sent as one comma-joined string: ["A", "B"] becomes
                            // "A,B", and an empty list becomes an empty string.
                            cmd.Parameters.AddWithValue("@Contributors", string.Join(",", dto.Contributors));
                            cmd.Parameters.AddWithValue("@AddedDatge", dto.AddedDatge);
                            cmd.Parameters.AddWithValue("@Source", dto.Source);
                            cmd.Parameters.AddWithValue("@LastModified", dto.LastModified);
                            cmd.Parameters.AddWithValue("@DOI", dto.DOI);
                            cmd.Parameters.AddWithValue("@Type", dto.Type);
                            cmd.Parameters.AddWithValue("@Year", dto.Year);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // A bare throw keeps the original exception and its stack trace for the
                    // service's catch.
                    throw;
                }
            }
        }
    }
}
