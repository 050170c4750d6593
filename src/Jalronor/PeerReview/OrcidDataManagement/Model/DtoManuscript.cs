/*
 * Holds one ORCID work as flat text for the insert procedure; absent values mostly become "N/A",
 * and both date fields carry integers written as text.
 */
using System;
using System.Collections.Generic;

namespace Jalronor.PeerReview.OrcidDataManagement.Model
{
    internal class DtoManuscript
    {
        public string OrcidId { get; set; }
        public string Title { get; set; }
        public List<string> Contributors { get; set; } = new List<string>();
        public string Source { get; set; }
        public string LastModified { get; set; }
        public string AddedDatge { get; set; }
        public string DOI { get; set; }
        public string Type { get; set; }
        public string Year { get; set; }
    }
}
