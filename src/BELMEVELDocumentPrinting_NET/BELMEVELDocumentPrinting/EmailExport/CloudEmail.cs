/*
 * Sends each EmailItem of an OutLook/EmailItems XML document as a separate SMTP message, using
 * settings held in static fields that Program fills from the work file's CloudEmail element. When
 * Server is empty, the host falls back to the Office 365 or the Gmail SMTP server, depending on
 * IsOffice365. Any failure propagates to the caller unchanged.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Xml;

namespace ZENTAVEL.EmailExport
{
    static class CloudEmail
    {
        internal static bool IsOffice365 = false;
        internal static bool IsGoogleDocs = false;

        internal static string Account = string.Empty;
        internal static string Password = string.Empty;
        internal static string Server = string.Empty;
        /// <summary>
        /// Program passes this value back as the default for a missing Port attribute, so it stays
        /// 587 unless overridden.
        /// </summary>
        internal static int Port = 587;
        internal static bool Ssl = true;

        internal static void SendEmailViaCloud(string EmailXml)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(EmailXml);

                string sServer = !String.IsNullOrEmpty(Server) ? Server : (IsOffice365 ? "smtp.office365.com" : "smtp.gmail.com");

                foreach (XmlNode oItem in xmlDoc.SelectNodes("OutLook/EmailItems/EmailItem"))
                {
                    using (MailMessage oMessage = new MailMessage())
                    using (SmtpClient oClient = new SmtpClient(sServer, Port))
                    {
                        // An empty or malformed Account makes the MailAddress constructor throw
                        // before anything is sent.
                        oMessage.From = new MailAddress(Account);
                        // To is required for each item, while CC and Bcc may be absent and then
                        // add no addresses.
                        AddAddresses(oMessage.To, Helper.GetXmlNodeValue(oItem.SelectSingleNode("To"), "To", true, string.Empty));
                        AddAddresses(oMessage.CC, Helper.GetXmlNodeValue(oItem.SelectSingleNode("CC"), "CC", false, string.Empty));
                        AddAddresses(oMessage.Bcc, Helper.GetXmlNodeValue(oItem.SelectSingleNode("Bcc"), "Bcc", false, string.Empty));
                        oMessage.Subject = Helper.GetXmlNodeValue(oItem.SelectSingleNode("Subject"), "Subject", false, string.Empty);
                        oMessage.Body = Helper.GetXmlNodeValue(oItem.SelectSingleNode("Body"), "Body", false, string.Empty);

                        foreach (XmlNode oAttachment in oItem.SelectNodes("Attachments/Attachment"))
                            oMessage.Attachments.Add(new Attachment(Helper.GetXmlNodeValue(oAttachment, "Attachment", true, string.Empty)));

                        oClient.EnableSsl = Ssl;
                        // Without a password the client sends with no credentials, as the local
                        // test server expects.
                        if (!String.IsNullOrEmpty(Password))
                            oClient.Credentials = new NetworkCredential(Account, Password);

                        oClient.Send(oMessage);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        private static void AddAddresses(MailAddressCollection Addresses, string AddressList)
        {
            try
            {
                foreach (string sAddress in AddressList.Split(';'))
                {
                    if (sAddress.Trim().Length > 0)
                        Addresses.Add(sAddress.Trim());
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
