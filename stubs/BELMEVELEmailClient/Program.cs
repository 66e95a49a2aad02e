// Stand-in for BELMEVELEmailClient.exe, the maker's desktop e-mail client that hands Email.xml to Outlook,
// a host program that cannot be had here. It reads the Email.xml named by its argument and prints each
// e-mail item to standard output instead of opening it in Outlook.
using System;
using System.IO;
using System.Xml;

namespace ZENTAVEL
{
    static class Program
    {
        static void Main(string[] args)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(args[0]);

            foreach (XmlNode oItem in xmlDoc.SelectNodes("OutLook/EmailItems/EmailItem"))
            {
                foreach (string sName in new string[] { "To", "CC", "Subject", "Body" })
                    Console.WriteLine(String.Format("{0}: {1}", sName, oItem.SelectSingleNode(sName).InnerText));

                foreach (XmlNode oAttachment in oItem.SelectNodes("Attachments/Attachment"))
                    Console.WriteLine(String.Format("Attachment: {0} ({1})", oAttachment.InnerText, File.Exists(oAttachment.InnerText) ? "found" : "missing"));
            }
        }
    }
}
