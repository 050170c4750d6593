/*
 * Runs the works import, then the peer-review import, for one ORCID iD; a null or empty iD makes
 * no request.
 */
using Jalronor.PeerReview.OrcidDataManagement.Services;

namespace Jalronor.PeerReview.OrcidDataManagement.Gateway
{
    internal class GatewayPeerReview
    {
        public void ExecuteService(string orcidId)
        {
            PeerReviewsService service = new PeerReviewsService();            
            ManuscriptService manus = new ManuscriptService();            
            if (string.IsNullOrEmpty(orcidId))
                return;

            manus.GetManuscriptAsync(orcidId).Wait();
            // A failure here surfaces wrapped in AggregateException.
            service.GetPeerReviewAsync(orcidId).Wait();
        }
        
    }
}
