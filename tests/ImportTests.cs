using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Jalronor.PeerReview.OrcidDataManagement.Gateway;
using Xunit;

namespace Jalronor.PeerReview.OrcidDataManagement.Tests
{
    /// <summary>
    /// Starts the two stand-ins in this process, points the program's settings at them, and
    /// imports 0000-0002-1825-0097 once for the tests that read its rows.
    /// </summary>
    public class StandInsFixture
    {
        public const string OrcidApiUrl = "http://127.0.0.1:8099/v3.0";
        /// <summary>
        /// A new folder under the temp path for each fixture, so rows from earlier runs never show
        /// up in Rows.
        /// </summary>
        private readonly string _tables = Path.Combine(Path.GetTempPath(), "orcid-tables-" + Guid.NewGuid().ToString("N"));

        public StandInsFixture()
        {
            Environment.SetEnvironmentVariable("OrcidApiUrl", OrcidApiUrl);
            // Binds ports 1433 and 8099 in this process, so a second fixture in the same process
            // would fail to start its listeners.
            Stubs.Program.Start(_tables);
            new GatewayPeerReview().ExecuteService("0000-0002-1825-0097");
        }

        /// <summary>
        /// The rows stored in a table, those of <paramref name="orcidId"/> only where it is given,
        /// each as the named columns joined with "|".
        /// </summary>
        public List<string> Rows(string table, string orcidId, params string[] columns)
        {
            string file = Path.Combine(_tables, table + ".jsonl");
            // No file means no procedure has written to that table yet, which counts as no rows.
            if (!File.Exists(file))
                return new List<string>();
            // Each line is one JSON object of column to value; with columns Title and Year a row
            // becomes, say, "Reviewing the reviewers|2021", and a null value joins as an empty
            // field.
            return File.ReadAllLines(file)
                .Select(line => JsonSerializer.Deserialize<Dictionary<string, string>>(line))
                .Where(row => orcidId == null || row["OrcidId"] == orcidId)
                .Select(row => string.Join("|", columns.Select(c => row[c])))
                .ToList();
        }
    }

    public class ImportTests : IClassFixture<StandInsFixture>
    {
        private static readonly string[] WorkColumns = { "Title", "Type", "Year", "DOI", "Contributors", "AddedDatge", "LastModified", "Source" };
        private static readonly string[] ReviewColumns = { "ReviewType", "Source", "Org", "ReviewId", "CompletionDate" };
        private readonly StandInsFixture _fixture;

        public ImportTests(StandInsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ImportStoresWorksAsMapped()
        {
            Assert.Equal(new[]
            {
                "Open peer review in small journals|journal-article|2017|10.5555/opr.2017.001|Josiah Carberry,Mira Okafor|1487783616183|1501234567890|Example Metadata Agency",
                "Reviewing the reviewers|book-chapter|2021|10.5555/rtr.2021.7|Josiah Carberry,Lena Brandt|1590000000000|1620000000123|Josiah Carberry",
            }, _fixture.Rows("Works", "0000-0002-1825-0097", WorkColumns));
        }

        [Fact]
        public void ImportStoresPeerReviewsWithTheIdPassedIn()
        {
            Assert.Equal(new[]
            {
                "review|Example Review Registry|Example University Press|ERR-0451|2019",
                "evaluation|Josiah Carberry|Society for Open Review|10.5555/rev.2022.3|2022",
                "review|Josiah Carberry|Society for Open Review|SOR-77|N/A",
            }, _fixture.Rows("PeerReviews", "0000-0002-1825-0097", ReviewColumns));
        }

        [Fact]
        public void StartWithoutArgumentImportsFixedIdUntilInputEnds()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "OrcidDataManagement.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["OrcidApiUrl"] = StandInsFixture.OrcidApiUrl;
            using (Process program = Process.Start(start))
            {
                // Closing input ends it at once, and reading all output keeps the child from
                // blocking on a full pipe before WaitForExit.
                program.StandardInput.Close();
                program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
            }

            Assert.Equal(new[] { "N/A|other|N/A|N/A|Test Researcher|1700000000000|1700000500000|Test Researcher" },
                _fixture.Rows("Works", "0000-0000-0000-0001", WorkColumns));
            Assert.Equal(new[] { "review|Test Researcher|Test Journal|T-1|2023" },
                _fixture.Rows("PeerReviews", "0000-0000-0000-0001", ReviewColumns));
        }

        [Fact]
        public void BlankIdStoresNothingAndUnknownIdStoresNoWorksThenThrows()
        {
            // Counts every row of both tables, of any iD, so the blank iD must append nothing at
            // all.
            int before = _fixture.Rows("Works", null).Count + _fixture.Rows("PeerReviews", null).Count;
            new GatewayPeerReview().ExecuteService("");
            Assert.Equal(before, _fixture.Rows("Works", null).Count + _fixture.Rows("PeerReviews", null).Count);

            var error = Assert.Throws<AggregateException>(() => new GatewayPeerReview().ExecuteService("0000-0000-0000-0404"));
            Assert.IsType<HttpRequestException>(error.InnerException);
            // No Works row may be left for the iD whose request failed.
            Assert.Empty(_fixture.Rows("Works", "0000-0000-0000-0404"));
        }
    }
}
