/*
 * Imports one ORCID record's peer reviews with a single request. The response's groups hold
 * peer-review-group items, each holding summaries, and every summary becomes one DtoReview. Fields
 * are read with GetProperty, so the response must have the full expected shape. The reviews are
 * saved in one batch only after the whole response has been walked.
 */
using Jalronor.PeerReview.OrcidDataManagement.Model;
using Jalronor.PeerReview.OrcidDataManagement.Repository;
using Jalronor.PeerReview.OrcidDataManagement.Utility;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Jalronor.PeerReview.OrcidDataManagement.Services
{
    internal class PeerReviewsService
    {
        private PeerReviewRepository reviewRepository = new PeerReviewRepository();

        /// <summary>
        /// Unlike the works call, this has few guards: a failed request, missing property, failed
        /// insert or empty external-id array of a summary throws to the caller.
        /// </summary>
        public async Task<List<DtoReview>> GetPeerReviewAsync(string orcidId)
        {
            // The identifier is not checked here; the gateway rejects only null or empty ones, so
            // a blank one still produces a request.
            string url = $"{DBConnection.orcidApiUrl}/{orcidId}/peer-reviews";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                var response = await client.GetStringAsync(url);
                using (JsonDocument doc = JsonDocument.Parse(response))
                {
                    var root = doc.RootElement;
                    var groups = root.GetProperty("group");
                    var dtos = new List<DtoReview>();

                    foreach (var group in groups.EnumerateArray())
                    {
                        var externalIds = group.GetProperty("external-ids")
                        .GetProperty("external-id");

                        // Read from the group but never stored; each review is saved with the
                        // identifier passed in. A group without external ids reads null.
                        var groupId = externalIds.ValueKind == JsonValueKind.Array && externalIds.GetArrayLength() > 0
                        ? externalIds[0]
                        .GetProperty("external-id-value")
                        .GetString()
                        : null;

                        var peerReviewGroup = group.GetProperty("peer-review-group");
                        // Two nested loops flatten the structure: a group with two
                        // peer-review-group items of three summaries each yields six reviews.
                        foreach (var peerReviewGroupItem in peerReviewGroup.EnumerateArray())
                            foreach (var summary in peerReviewGroupItem.GetProperty("peer-review-summary").EnumerateArray())
                            {
                                // review-type must be present on every summary; a JSON null gives
                                // a null ReviewType rather than an error.
                                var reviewType = summary.GetProperty("review-type").GetString();
                                var source = summary.GetProperty("source")
                                    .GetProperty("source-name")
                                    .GetProperty("value")
                                    .GetString();
                                // The convening organisation's name becomes Org; absence of either
                                // property throws.
                                var org = summary.GetProperty("convening-organization")
                                    .GetProperty("name")
                                    .GetString();

                                // Only the first external id of the summary is kept as the
                                // review's identifier.
                                var reviewId = summary.GetProperty("external-ids")
                                    .GetProperty("external-id")[0]
                                    .GetProperty("external-id-value")
                                    .GetString();
                                // Only the completion year is kept; a summary without a completion
                                // date or year is stored with "N/A".
                                var completionDate = summary.GetProperty("completion-date");
                                // A year object with value "2020" gives "2020". A null
                                // completion-date or a null year gives "N/A", while a year object
                                // without value throws.
                                var completion = completionDate.ValueKind == JsonValueKind.Object
                                    && completionDate.TryGetProperty("year", out JsonElement year)
                                    && year.ValueKind == JsonValueKind.Object
                                    ? year.GetProperty("value").GetString()
                                    : "N/A";

                                dtos.Add(new DtoReview
                                {
                                    OrcidId = orcidId,
                                    CompletionDate = completion,
                                    Org = org,
                                    ReviewId = reviewId,
                                    ReviewType = reviewType,
                                    Source = source
                                });

                            }
                    }
                    // Runs even when no summaries were found, in which case the repository opens a
                    // connection and executes nothing; nothing is saved if any earlier step threw.
                    reviewRepository.AddPeerReview(dtos);
                    return dtos;
                }
            }
        }
    }
}
