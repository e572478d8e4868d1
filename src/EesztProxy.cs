/*
 * Exposes the Eeszt service clients to COM callers through one stateful object. LoadSession fills
 * a name/value session collection that each later call hands to a fresh Sts,
 * EszigEidServiceNoSaml, Gyse or Tor object; calls made before it pass a null collection. The
 * login methods return a bool and hand back SAML assertion XML by ref. The other calls pass
 * through the service's own status string or, on failure, a short code from ReturnLastError. Each
 * caught failure is kept in lastException until ClearError, and GetlastError turns it into
 * message, code and detail strings.
 */
using Eeszt.Alairas;
using Eeszt.Alairas.Tokens;
using Eeszt.EGyse;
using Eeszt.Sts;
using Eeszt.Stsp;
using Eeszt.Tor;
using Eeszt.Xml;
using Eeszt.Xml.Saml;
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Eeszt.Igenylesek;
using System.Collections;
using System.Xml;
using System.Xml.Linq;
using Eeszt;




namespace MainProxy
{
    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63262B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class EesztProxy
    {
        /// <summary>
        /// Session values from LoadSession. It stays null until a non-empty pair of arrays is
        /// loaded, and it is passed both to each service constructor and to each service method.
        /// </summary>
        private NameValueCollection sessionInfo = null;

        /// <summary>
        /// Key bytes and password are set only by SetCertificateKeyBinary, which also sets certType
        /// to 1.
        /// </summary>
        private byte[] certificateKeyData = null;
        private string certificatePwd = null;
        private int certType = 0; // 0 - nincs certificate configolva, 1 - kulcs binárisan megadva

        /// <summary>
        /// The last caught failure. It is kept until ClearError, and a successful call does not
        /// reset it.
        /// </summary>
        private Exception lastException = null;

        public EesztProxy()
        {

        }

        

        /// <summary>
        /// Replaces the session. The existing collection is emptied first, so even a length
        /// mismatch, which throws ArgumentException to the caller, leaves no old values. Null
        /// arrays just clear it. NameValueCollection.Add keeps a duplicate key as an extra value,
        /// and Get returns such values comma-joined.
        /// </summary>
        public void LoadSession(string[] sessionKeys, string[] sessionValues)
        {
            if(sessionInfo != null)
            {
                sessionInfo.Clear();
            }

            if(sessionKeys != null && sessionValues != null)
            {
                if(sessionKeys.Length != sessionValues.Length)
                {
                    throw new ArgumentException("Két tömb mérete nem egyezik meg!");
                }

                for (int i=0; i < sessionKeys.Length; i++)
                {
                    // Created lazily, so empty arrays with no earlier session leave sessionInfo
                    // null.
                    if(sessionInfo == null)
                    {
                        sessionInfo = new NameValueCollection();
                    }

                    sessionInfo.Add(sessionKeys[i], sessionValues[i]);
                }

            }
        }

        public void ClearError()
        {
            lastException = null;
        }


        public void SetCertificateKeyBinary(byte[] keyData, string password)
        {
            this.certificateKeyData = keyData;
            this.certificatePwd = password;
            this.certType = 1;
        }



        /// <summary>
        /// A tokenType of exactly "M" selects GetSamlTicketWithMotp; any other value, null
        /// included, selects GetSamlTicketWithOtp. On success SamlAssertion receives the assertion
        /// XML. On failure it is left as passed in, and false is returned with the exception
        /// stored.
        /// </summary>
        public bool LoginWithToken(string username, string password, string tokenType, string token, ref string SamlAssertion)
        {

            // Built outside the try, so an exception from this constructor reaches the COM caller
            // instead of lastException.
            var sts = new Sts(sessionInfo);

            try
            {
                EesztTokenItem assertion;
                if (tokenType == "M")
                    assertion = sts.GetSamlTicketWithMotp(username, password, token);
                else
                    assertion = sts.GetSamlTicketWithOtp(username, password, token);

                SamlAssertion = assertion.SamlAssertion.Xml;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            
        }

        /// <summary>
        /// Same contract as LoginWithToken, but with username and password only. Here the Sts
        /// constructor sits inside the try, so its failures are stored as well.
        /// </summary>
        public bool LoginWithUsername(string username, string password, ref string SamlAssertion)
        {

            try
            {
                var sts = new Sts(sessionInfo);
                EesztTokenItem assertion;
                assertion = sts.GetSamlTicketWithUsername(username, password);

                SamlAssertion = assertion.SamlAssertion.Xml;

                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            
        }


        /// <summary>
        /// Same bool-plus-ref contract, sending username, token and uid to GetSamlWithEszig.
        /// </summary>
        public bool LoginWithEszig(string username, string token, string uid, ref string SamlAssertion)
        {

            try
            {
                var sts = new Sts(sessionInfo);
                EesztTokenItem assertion = sts.GetSamlWithEszig(username, token, uid);

                SamlAssertion = assertion.SamlAssertion.Xml;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

        }




        /// <summary>
        /// Returns the URL from VastagKliensRequest through eszigUrl, or false with the exception
        /// stored.
        /// </summary>
        public bool GetEszigUrl(string sessionId, string eesztUser, string userName, string clientUserId, string organizationId, ref string eszigUrl)
        {
            try
            {
                EszigEidServiceNoSaml eidWithNoSaml = new EszigEidServiceNoSaml(sessionInfo);
                eszigUrl = eidWithNoSaml.VastagKliensRequest(sessionId, eesztUser, userName, clientUserId, organizationId);
                return true;

            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }




        /// <summary>
        /// Dispatches on queryType and, for ByPatient, also on system: "SP" picks the SP variant
        /// and any other system value picks the default one. An unknown queryType throws a plain
        /// Exception, which ReturnLastError maps to "EXC". For example, "byPatient" with the wrong
        /// case returns "EXC".
        /// </summary>
        public string PrescriptionSearch(string system, string queryType, string queryData, ref string result)
        {
            try
            {
                Gyse gyse = new Gyse(sessionInfo);
                switch (queryType)
                {
                    case "ByPatient":
                        switch (system)
                        {
                            case "SP": return gyse.PrescriptionSearchByPatientSP(sessionInfo, queryData, ref result);
                            case "BCP":
                            default: return gyse.PrescriptionSearchByPatient(sessionInfo, queryData, ref result);
                        }
                    case "ByDispenser": return gyse.prescriptionSearchByDispenser(sessionInfo, queryData, ref result);
                    case "ByDispenserWDD": return gyse.prescriptionSearchByDispenserWithoutDispenseData(sessionInfo, queryData, ref result);
                    default:
                        throw new Exception("Rossz vénylista típus paraméter!");
                }
            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }

        }



        // GET
        public string PrescriptionSearchById(string system, bool extended, string idType, string id, ref string result)
        {
            try
            {
                Gyse gyse = new Gyse(sessionInfo);
                // extended wins over system: an extended search ignores the SP/BCP choice.
                if (extended)
                    return gyse.PrescriptionExtendedSearchById(sessionInfo, idType, id, ref result);
                switch (system)
                {
                    case "SP": return gyse.PrescriptionSearchByIdSP(sessionInfo, idType, id, ref result);
                    case "BCP":
                    default: return gyse.PrescriptionSearchById(sessionInfo, idType, id, ref result);
                }

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }

        }




        // POST
        public string PrescriptionCreate(string integrationId, byte[] prescriptionData, string xmlversion, ref string prescriptionId)
        {
            try
            {
                // The new id comes back through prescriptionId, while the return value is the
                // service's status string.
                return new Gyse(sessionInfo).PrescriptionCreate(sessionInfo, integrationId, prescriptionData, xmlversion, ref prescriptionId);

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }





        // PUT
        public string DispenseRegister(string system, DateTime dispenseTimestamp, string idType, string id, byte[] dispenseData, string xmlversion, bool modify)
        {
            try
            {
                Gyse gyse = new Gyse(sessionInfo);
                // modify is checked first and ignores system. Otherwise "SP" and "BCP" both go to
                // DispenseRegisterBCP, and any other value goes to DispenseRegister.
                if (modify) return gyse.DispenseModify(sessionInfo, dispenseTimestamp, idType, id, dispenseData, xmlversion);

                if (system == "SP" || system == "BCP")
                    return gyse.DispenseRegisterBCP(sessionInfo, dispenseTimestamp, idType, id, dispenseData, xmlversion);
                return gyse.DispenseRegister(sessionInfo, dispenseTimestamp, idType, id, dispenseData, xmlversion);

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }







        // DELETE
        public string PrescriptionDelete(string system, string idType, string id, string desc)
        {
            try
            {
                Gyse gyse = new Gyse(sessionInfo);
                // "SP" gets its own call, while "BCP" and any other value share the default call.
                switch (system)
                {
                    case "SP": return gyse.PrescriptionDeleteSP(sessionInfo, idType, id, desc);
                    case "BCP":
                    default: return gyse.PrescriptionDelete(sessionInfo, idType, id, desc);
                }

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }

        /// <summary>
        /// Unlike the other dispatchers, all three branches differ: SP, BCP and any other value
        /// each have their own service call. The new id comes back through dispenseId.
        /// </summary>
        public string DispenseInsert(string system, DateTime dispenseTimestamp, string integrationId, string idType, string id, string patientId, string patientIdType, ref string dispenseId)
        {
            try
            {
                Gyse gyse = new Gyse(sessionInfo);
                switch (system)
                {
                    case "SP": return gyse.DispenseInsertSP(sessionInfo, dispenseTimestamp, integrationId, idType, id, patientId, patientIdType, ref dispenseId);
                    case "BCP": return gyse.DispenseInsertBCP(sessionInfo, dispenseTimestamp, integrationId, idType, id, patientId, patientIdType, ref dispenseId);
                    default: return gyse.DispenseInsert(sessionInfo, dispenseTimestamp, integrationId, idType, id, patientId, patientIdType, ref dispenseId);
                }

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }




        /// <summary>
        /// The timestamp sent is the local clock at call time, and SP and BCP share the BCP call.
        /// </summary>
        public string DispenseDelete(string system, string idType, string id, string desc)
        {
            try
            {
                Gyse gyse = new Gyse(sessionInfo);
                if (system == "SP" || system == "BCP")
                    return gyse.DispenseDeleteBCP(sessionInfo, DateTime.Now, idType, id, desc);
                return gyse.DispenseDelete(sessionInfo, DateTime.Now, idType, id, desc);

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }



        public string DispenseReview(string idType, string id, string desc)
        {
            try
            {
                return new Gyse(sessionInfo).DispenseReview(sessionInfo, idType, id, desc);

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }








        /// <summary>
        /// Tor.GetTorzs fills result and totalRow for the requested page; its status string is
        /// returned.
        /// </summary>
        public string GetTorzs(string entitasCsoportId, int pageNumber, int pageSize, ref int totalRow, ref string result)
        {
            try
            {
                return new Tor(sessionInfo).GetTorzs(sessionInfo, entitasCsoportId, pageNumber, pageSize, ref totalRow, ref result);

            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }

        /// <summary>
        /// Takes a file path and a version number instead of returning data by ref; totalRow is
        /// still filled.
        /// </summary>
        public string DownloadTorzs(string filePath, string entitasCsoportId, int verzioszam, int pageNumber, int pageSize, ref int totalRow)
        {
            try
            {
                return new Tor(sessionInfo).DownloadTorzs(sessionInfo, filePath, entitasCsoportId, verzioszam, pageNumber, pageSize, ref totalRow);
            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }

        public string DownloadNyilvantartas(string filePath, string entitasCsoportId, string entitasId, DateTime? valtozasStartDt, DateTime? valtozasEndDt, int pageNumber, int pageSize, ref int totalRow)
        {
            try
            {
                return new Tor(sessionInfo).DownloadNyilvantartas(sessionInfo, filePath, entitasCsoportId, entitasId, valtozasStartDt, valtozasEndDt, pageNumber, pageSize, ref totalRow);
            }
            catch (Exception ex)
            {
                return ReturnLastError(ex);
            }
        }






        /// <summary>
        /// Used by the bool-returning methods, which report a failure only through false and
        /// lastException.
        /// </summary>
        private void SetLastError(Exception ex)
        {
            lastException = ex;
        }


        /// <summary>
        /// Stores the exception and maps it to a short status code. TimeoutException gives TIMEOUT.
        /// A CommunicationException gives FAULT if its inner exception is a FaultException, and
        /// COMEXC otherwise. A FaultException thrown directly is itself a CommunicationException
        /// without that inner fault, so it yields COMEXC. EesztException gives ERR when not matched
        /// earlier, and anything else gives EXC.
        /// </summary>
        private string ReturnLastError(Exception ex)
        {
            lastException = ex;

            if (ex is TimeoutException)
            {
                return "TIMEOUT";
            }
            if (ex is CommunicationException)
            {
                if (ex.InnerException is FaultException)
                {
                    return "FAULT";
                }
                return "COMEXC";

            }



            if (ex is EesztException)
            {
                return "ERR";
            }

            return "EXC";



        }




        /// <summary>
        /// Returns false and leaves all three refs untouched when nothing is stored, and true
        /// otherwise. message is the exception message and detail its full ToString. code is set
        /// only for wrapped faults or EesztException; in other cases it keeps the caller's value.
        /// The stored exception is not cleared, so repeated calls report the same one.
        /// </summary>
        public bool GetlastError(ref string message, ref string code, ref string detail)
        {
            if (this.lastException == null) return false;

            try {

              
                message = lastException.Message;
                detail = lastException.ToString();


                if (lastException is CommunicationException && lastException.InnerException is FaultException)
                {
                    var fault = (FaultException)lastException.InnerException;
                    // For a wrapped fault, code becomes the SOAP fault code. detail is replaced by
                    // the fault's detail element as XML text, or emptied when the fault has none.
                    var messageFault = fault.CreateMessageFault();

                    code = messageFault.Code.ToString();
                    if (messageFault.HasDetail)
                    {

                        detail = messageFault.GetDetail<XElement>().ToString();
                    } else
                    {
                        detail = "";

                    }

                }

                // EesztException carries its code in the Data dictionary under the key "Code"; a
                // missing key leaves code unchanged.
                if (lastException is EesztException)
                {
                    foreach (DictionaryEntry d in lastException.Data)
                    {
                        if (d.Key.ToString() == "Code") code = d.Value.ToString();
                    }
                }


            } catch(Exception ex)
            {
                // If reading the fault throws, fixed placeholders are returned, and true still
                // signals that an error is stored.
                message = "Hiba as kivétel okának meghatározása közben.";
                code = "?";
                detail = ex.Message;
                
            }


            return true;

        }


    }

}
