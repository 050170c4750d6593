/*
 * Imports data for the ORCID iD passed as the only argument; otherwise it uses a fixed sample iD
 * and waits for Enter before exiting.
 */
using System;
using Jalronor.PeerReview.OrcidDataManagement.Gateway;


class Program
{
    static void Main(string[] args)
    {
        if (args.Length == 1 && !string.IsNullOrEmpty(args[0]))
        {
            string orcidId = args[0];
            GatewayPeerReview peer = new GatewayPeerReview();
            peer.ExecuteService(orcidId);

        }
        else { 
            GatewayPeerReview peer=new GatewayPeerReview(); 
            peer.ExecuteService("0000-0000-0000-0001");            
            Console.ReadLine();
        }
    }   
    
}
