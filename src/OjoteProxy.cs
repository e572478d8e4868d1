/*
 * Calls a SOAP service through the jogviszonyV12 proxy for COM callers. InitService must run
 * first. It sets the endpoint URL, attaches a WSE UsernameToken with a hashed password plus a
 * username-over-transport policy, and stores programAzon, which each query sends as its first
 * argument. Both query methods return the service's own result object. Any exception, including a
 * skipped InitService, comes back as a result with hibaKod "-1" and the message in hibaSzoveg, so
 * callers check that field instead of catching.
 */
using System;
using System.Runtime.InteropServices;

namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63251E")]
    [ComVisible(true)]
    public class OjoteProxy
    {

        private OjoteService.jogviszonyV12 JogviszonyService { get; set; }

        private string ProgramAzon { get; set; }

        public OjoteProxy()
        {
             
        }

        public void InitService(string url, string programAzon, string userName, string password)
        {
            JogviszonyService = new OjoteService.jogviszonyV12();
            JogviszonyService.Url = url;
            // SendHashed sends a digest of the password together with a nonce and timestamp
            // instead of the plain text.
            JogviszonyService.SetClientCredential(new Microsoft.Web.Services3.Security.Tokens.UsernameToken(userName, password, Microsoft.Web.Services3.Security.Tokens.PasswordOption.SendHashed));
            // This policy puts the token in the message and relies on the transport layer, rather
            // than message signing or encryption, to protect it.
            JogviszonyService.SetPolicy(new Microsoft.Web.Services3.Design.Policy(new Microsoft.Web.Services3.Design.PolicyAssertion[] { new Microsoft.Web.Services3.Design.UsernameOverTransportAssertion() }));
            ProgramAzon = programAzon;
        }

        /// <summary>
        /// Queries by taj alone. The method below passes every identifying field.
        /// </summary>
        public OjoteService.jogviszonyV12Return jogviszonyTAJ(string username, string taj)
        {
            try
            {
                if (JogviszonyService == null)
                {
                    throw new Exception("Inicializálás nem történt meg");
                }
                return JogviszonyService.jogviszonyTAJV12(ProgramAzon, username, taj);
            }
            catch(Exception ex)
            {
                return new OjoteService.jogviszonyV12Return { hibaKod = "-1", hibaSzoveg = ex.Message };

            }
        }


        /// <summary>
        /// Arguments go to the service in the order shown, after ProgramAzon and username. Nothing
        /// here validates mode or the personal fields.
        /// </summary>
        public OjoteService.jogviszonyV12Return jogviszony(
            string username,
            string mode,
            string taj,
            string szVezetek,
            string szUtonev1,
            string szUtonev2,
            string szHely,
            string szEv,
            string szHo,
            string szNap,
            string neme,
            string aVezetek,
            string aUtonev1,
            string aUtonev2,
            string date
            )
        {
            try
            {
                if(JogviszonyService == null)
                {
                    throw new Exception("Inicializálás nem történt meg");
                }
                return JogviszonyService.CalljogviszonyV12(ProgramAzon, username, mode,
                    taj, szVezetek, szUtonev1, szUtonev2, szHely, szEv, szHo, szNap, neme,
                    aVezetek, aUtonev1, aUtonev2, date);
            }
            catch(Exception ex)
            {
                return new OjoteService.jogviszonyV12Return { hibaKod = "-1", hibaSzoveg = ex.Message };

            }
        }
    }
}
