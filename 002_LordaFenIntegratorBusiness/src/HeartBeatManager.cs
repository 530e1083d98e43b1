/*
 * Reports that the service on a machine is alive by sending a GET to the integrator API's
 * ServiceHeartbeat endpoint.
 */
using System.Net;
using System.Web;
namespace LordaFen.Integrator.Business
{
    public static class HeartBeatManager
    {
        public static void SendHeartbeatService(string computerName,int organizationID, string lordaFenIntegratorAPIURL)
        {
            using (WebClient wc = new WebClient())
            {
                // The response body is discarded, and WebClient errors reach the caller.
                wc.DownloadString(lordaFenIntegratorAPIURL + "/Integrator/ServiceHeartbeat" +
                    "?computerName=" + HttpUtility.UrlEncode(computerName) + "&organizationId=" + organizationID);
            }
        }
    }
}
