/*
 * Builds configuration from a required appsettings.json overlaid by environment variables. It
 * exposes the connection string and API base address as static values, loaded once when the class
 * is first used.
 */
using Microsoft.Extensions.Configuration;

namespace Jalronor.PeerReview.OrcidDataManagement.Utility
{
    internal class DBConnection
    {
        public static string connection { get; set; } = GetConfig().GetConnectionString("DbConnection");
        /// <summary>
        /// Base address of the ORCID public API, for example https://pub.orcid.org/v3.0.
        /// </summary>
        public static string orcidApiUrl { get; set; } = GetConfig()["OrcidApiUrl"];

        public static IConfigurationRoot GetConfig()
        {
            var builder = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", false, true)
            .AddEnvironmentVariables();
            return builder.Build();
        }
    }
}
