/*
 * Saves peer-review rows by calling the insert stored procedure once per item, on a single
 * connection opened for the whole batch. No transaction is opened here. So a failing call leaves
 * earlier rows written, skips the rest, prints the message and rethrows to the service, which does
 * not catch it.
 */
using Jalronor.PeerReview.OrcidDataManagement.Model;
using Jalronor.PeerReview.OrcidDataManagement.Utility;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace Jalronor.PeerReview.OrcidDataManagement.Repository
{
    internal class PeerReviewRepository
    {
        private string _connectionString = DBConnection.connection;
        public void AddPeerReview(List<DtoReview> dtos)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                try
                {
                    foreach (var dto in dtos)
                    {
                        // A new command for each row keeps parameters from piling up across
                        // iterations.
                        using (var cmd = new SqlCommand("spInsertPeerReview", conn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@OrcidId", dto.OrcidId);
                            cmd.Parameters.AddWithValue("@ReviewType", dto.ReviewType);
                            cmd.Parameters.AddWithValue("@Source", dto.Source);
                            cmd.Parameters.AddWithValue("@Org", dto.Org);
                            cmd.Parameters.AddWithValue("@ReviewId", dto.ReviewId);
                            // Sent as text, holding a year such as "2020" or "N/A".
                            cmd.Parameters.AddWithValue("@CompletionDate", dto.CompletionDate);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
        }
    }
}
