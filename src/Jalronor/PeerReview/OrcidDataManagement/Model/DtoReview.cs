/*
 * Carries one peer-review summary to the insert procedure; CompletionDate holds only a year or
 * "N/A".
 */
namespace Jalronor.PeerReview.OrcidDataManagement.Model
{
    internal class DtoReview
    {
        public string OrcidId { get; set; }
        public string ReviewType { get; set; }
        public string Source { get; set; }
        public string Org { get; set; }
        public string ReviewId { get; set; }
        public string CompletionDate { get; set; }
    }
}
