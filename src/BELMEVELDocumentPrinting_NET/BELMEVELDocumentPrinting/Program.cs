/*
 * Reads a work file named by the first argument, sets logging and cloud e-mail settings from it,
 * and calls Helper.SendEmail with its To, Attachment, Subject and FileName values. It returns 0 on
 * success, and it returns 1 when the argument is missing or any exception is thrown. In that case
 * the exception's message goes to the log file and to standard error.
 */
using System;
using System.Xml;

namespace ZENTAVEL
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                Helper.LoadAssemblyResolve();

                if (args.Length == 0)
                {
                    Console.Error.WriteLine("Usage: BELMEVELDocumentPrinting.exe <work file>");
                    return 1;
                }

                Helper.WrkFile = args[0];
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(Helper.WrkFile);

                // LogFile is read before the required Email check so that a failure there can
                // still be logged by the catch block.
                Helper.LogFile = Helper.GetXmlNodeValue(xmlDoc, "DocumentPrinting/LogFile", "LogFile", false, string.Empty);
                // The returned node is discarded, because the call is made only to throw "'Email'
                // value is missing." when the element is absent.
                Helper.GetXmlNode(xmlDoc, "DocumentPrinting/Email", "Email", true);

                XmlNode oCloud = Helper.GetXmlNode(xmlDoc, "DocumentPrinting/Email/CloudEmail", "CloudEmail", false);
                if (oCloud != null)
                {
                    EmailExport.CloudEmail.IsOffice365 = Helper.GetXmlAttrValue(oCloud, "Office365", false, false);
                    EmailExport.CloudEmail.IsGoogleDocs = Helper.GetXmlAttrValue(oCloud, "GoogleDocs", false, false);
                    EmailExport.CloudEmail.Account = Helper.GetXmlAttrValue(oCloud, "Account", false, string.Empty);
                    EmailExport.CloudEmail.Password = Helper.GetXmlAttrValue(oCloud, "Password", false, string.Empty);
                    EmailExport.CloudEmail.Server = Helper.GetXmlAttrValue(oCloud, "Server", false, string.Empty);
                    // Passing the current Port as default keeps 587 when the attribute is absent,
                    // and Ssl likewise defaults to true.
                    EmailExport.CloudEmail.Port = Helper.GetXmlAttrValue(oCloud, "Port", false, EmailExport.CloudEmail.Port);
                    EmailExport.CloudEmail.Ssl = Helper.GetXmlAttrValue(oCloud, "Ssl", false, true);
                }

                Helper.SendEmail(Helper.GetXmlNodeValue(xmlDoc, "DocumentPrinting/Email/To", "To", true, string.Empty),
                    Helper.GetXmlNodeValue(xmlDoc, "DocumentPrinting/Email/Attachment", "Attachment", true, string.Empty),
                    Helper.GetXmlNodeValue(xmlDoc, "DocumentPrinting/Email/Subject", "Subject", false, string.Empty),
                    Helper.GetXmlNodeValue(xmlDoc, "DocumentPrinting/Email/FileName", "FileName", false, string.Empty));
                return 0;
            }
            catch (Exception ex)
            {
                // When the work file names no log file, LogFile is empty and this writes nothing,
                // so only standard error reports the failure.
                Helper.AddToLogFile(ex.Message);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
