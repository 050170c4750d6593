/*
 * Imports the works of one ORCID record. It first lists the work summaries, then fetches each
 * work's full record by its put-code. It flattens those fields into DtoManuscript items and saves
 * them in one batch. Missing JSON fields become "N/A" rather than errors. Request, parsing and
 * database errors are printed and swallowed, so the caller gets whatever was gathered, possibly
 * nothing. All requests run one after another on a single HttpClient.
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
    internal class ManuscriptService
    {
        /// <summary>
        /// Created with the service, so the connection string is read from configuration before any
        /// request is made.
        /// </summary>
        private ManuscriptRepository manuscriptRepository = new ManuscriptRepository();
        /// <summary>
        /// The task does not fault on request, parsing or database errors, since those are caught
        /// inside; callers inspect the list, which may be empty.
        /// </summary>
        public async Task<List<DtoManuscript>> GetManuscriptAsync(string  orcidId)
        {
            List<DtoManuscript> manuscripts = new List<DtoManuscript>();
            // Whitespace-only identifiers are rejected here too, though the gateway's empty check
            // lets them through; no request is made.
            if (string.IsNullOrWhiteSpace(orcidId))
            {
                return manuscripts;
            }
            // With identifier 0000-0000-0000-0001 the address is the configured base followed by
            // /0000-0000-0000-0001/works, which lists the work summaries.
            string url = $"{DBConnection.orcidApiUrl}/{orcidId}/works";
            // The same client serves the listing call and every per-work call, and is disposed
            // when the method returns.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                try
                {
                    var response = await client.GetAsync(url);
                    // A non-success listing status returns an empty list silently: nothing is
                    // printed and nothing is saved.
                    if (!response.IsSuccessStatusCode)
                    {
                        return manuscripts;
                    }
                    var responseBody = await response.Content.ReadAsStringAsync();
                    using (JsonDocument doc = JsonDocument.Parse(responseBody))
                    {
                        JsonElement root = doc.RootElement;
                        // Summaries sit under group, then work-summary; without a group property
                        // only a message is printed and the save is skipped.
                        if (root.TryGetProperty("group", out JsonElement worksArray))
                        {
                            foreach (JsonElement workGroup in worksArray.EnumerateArray())
                            {
                                // Every summary in a group is fetched on its own, so a group
                                // holding two summaries produces two manuscripts.
                                if (workGroup.TryGetProperty("work-summary", out JsonElement worksSummary))
                                {
                                    foreach (JsonElement work in worksSummary.EnumerateArray())
                                    {
                                        // GetInt32 throws if put-code is not an integer in Int32
                                        // range. That lands in the outer catch and ends the import
                                        // with nothing saved.
                                        string putCode = work.TryGetProperty("put-code", out JsonElement putCodeElem) ? putCodeElem.GetInt32().ToString() : null;
                                        // A summary without put-code is skipped, since the detail
                                        // address cannot be formed.
                                        if (!string.IsNullOrEmpty(putCode))
                                        {
                                            // Fetch detailed work info using put-code
                                            string workUrl = $"{DBConnection.orcidApiUrl}/{orcidId}/work/{putCode}";
                                            // One request per put-code, awaited in turn; a failed
                                            // detail request drops that work without a message.
                                            var workResponse = await client.GetAsync(workUrl);
                                            if (workResponse.IsSuccessStatusCode)
                                            {
                                                using (JsonDocument workDoc = JsonDocument.Parse(await workResponse.Content.ReadAsStringAsync()))
                                                {
                                                    JsonElement workRoot = workDoc.RootElement;
                                                    // Each step of title.title.value must exist or the
                                                    // title is "N/A". A value that is present but not a
                                                    // string makes GetString throw into the outer catch.
                                                    string title = workRoot.TryGetProperty("title", out JsonElement titleElem) && titleElem.TryGetProperty("title", out JsonElement titleValue) && titleValue.TryGetProperty("value", out JsonElement valueElem) ? valueElem.GetString() : "N/A";
                                                    string type = workRoot.TryGetProperty("type", out JsonElement typeElem) ? typeElem.GetString() : "N/A";
                                                    string year = "N/A";
                                                    // A publication-date whose year has value "2019"
                                                    // gives year "2019"; a missing year leaves "N/A",
                                                    // and a JSON null value becomes "N/A" through the
                                                    // fallback.
                                                    if (workRoot.TryGetProperty("publication-date", out JsonElement pubDate) && pubDate.TryGetProperty("year", out JsonElement yearElem) && yearElem.TryGetProperty("value", out JsonElement yearValue))
                                                    {
                                                        year = yearValue.GetString() ?? "N/A";
                                                    }
                                                    string doi = "N/A";
                                                    // The DOI lookup has its own try, so a malformed
                                                    // external-ids section costs only the DOI: it stays
                                                    // "N/A" and the work is still added.
                                                    try
                                                    {
                                                        if (workRoot.TryGetProperty("external-ids", out JsonElement extIds)
                                                            && extIds.TryGetProperty("external-id", out JsonElement extIdArray)
                                                            && extIdArray.ValueKind == JsonValueKind.Array)
                                                        {
                                                            foreach (JsonElement extId in extIdArray.EnumerateArray())
                                                            {
                                                                // The first entry whose type is exactly "doi" wins,
                                                                // and the comparison is case-sensitive; later DOI
                                                                // entries are ignored.
                                                                if (extId.TryGetProperty("external-id-type", out JsonElement idType)
                                                                    && idType.GetString() == "doi"
                                                                    && extId.TryGetProperty("external-id-value", out JsonElement idValue))
                                                                {
                                                                    doi = idValue.GetString() ?? "N/A";
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine("Error parsing external-ids: " + ex.Message);
                                                    }
                                                    // Follows source.source-name.value, giving "N/A"
                                                    // when a step is missing or the value is JSON null.
                                                    string source = workRoot.TryGetProperty("source", out JsonElement sourceElem)
                           && sourceElem.TryGetProperty("source-name", out JsonElement sourceNameElem)
                           && sourceNameElem.TryGetProperty("value", out JsonElement sourceValueElem)
                           ? (sourceValueElem.GetString() ?? "N/A")
                           : "N/A";
                                                    // The number is kept as its decimal text, so
                                                    // 1700000000000 is stored as "1700000000000"; a
                                                    // non-integer value throws into the outer catch.
                                                    string lastModified = workRoot.TryGetProperty("last-modified-date", out JsonElement lastMod) && lastMod.TryGetProperty("value", out JsonElement lastModVal) ? lastModVal.GetInt64().ToString() : "N/A";
                                                    // Read the same way as the last-modified value and
                                                    // stored in the AddedDatge field.
                                                    string addedDate = workRoot.TryGetProperty("created-date", out JsonElement createdDate) && createdDate.TryGetProperty("value", out JsonElement createdVal) ? createdVal.GetInt64().ToString() : "N/A";

                                                    List<string> contributorList = new List<string>();
                                                    // Contributors get their own try; if it fails
                                                    // midway, names already collected are kept and the
                                                    // work is still added.
                                                    try
                                                    {
                                                        if (workRoot.TryGetProperty("contributors", out JsonElement contributorsElem) && contributorsElem.TryGetProperty("contributor", out JsonElement contributorArray))
                                                        {
                                                            foreach (JsonElement contributor in contributorArray.EnumerateArray())
                                                            {
                                                                // Only credit-name.value is used. Contributors
                                                                // without it, or with a blank name, are left out, so
                                                                // the list can be empty.
                                                                if (contributor.TryGetProperty("credit-name", out JsonElement creditName) && creditName.TryGetProperty("value", out JsonElement creditValue))
                                                                {
                                                                    string name = creditValue.GetString();
                                                                    if (!string.IsNullOrWhiteSpace(name))
                                                                        contributorList.Add(name);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine("Error parsing contributors: " + ex);
                                                    }
                                                    // Each successfully fetched work yields one item, in
                                                    // listing order.
                                                    manuscripts.Add(new DtoManuscript
                                                    {
                                                        OrcidId = orcidId,
                                                        AddedDatge = addedDate,
                                                        Contributors = contributorList,
                                                        DOI = doi,
                                                        Source = source,
                                                        LastModified = lastModified,
                                                        Title = title,
                                                        Type = type,
                                                        Year = year
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // All works are saved in a single repository call after every detail
                            // request has finished, and an empty batch makes no database call.
                            if (manuscripts.Count > 0)
                            {
                                manuscriptRepository.AddManuscript(manuscripts);
                            }
                        }
                        else
                        {
                            Console.WriteLine("No works found for the specified ORCID iD.");
                        }
                        // Reached only when parsing and saving succeed; a failed insert is caught
                        // below, and the list of every work gathered is returned all the same.
                        return manuscripts;
                    }
                }
                catch (Exception ex)
                {
                    // Catches request failures, JSON parse errors, element-type errors and
                    // database errors alike, printing the full exception rather than just its
                    // message.
                    Console.WriteLine("An error occurred: " + ex);
                }
                // Reached only after an exception, since every other path has already returned.
                return manuscripts;
            }
        }

    }
}
