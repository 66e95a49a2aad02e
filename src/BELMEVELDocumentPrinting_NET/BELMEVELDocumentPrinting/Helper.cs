/*
 * Static helpers and shared state for a document-printing module. AddToLogFile writes each message
 * to the trace and, when LogFile is set, appends a timestamped line to that file. The XML readers
 * fetch node or attribute values, either throwing when a value is required and absent or falling
 * back to a caller default. LoadAssemblyResolve works out the base directories from the running
 * assembly's location and then registers CurrentDomain_AssemblyResolve, so it must run before
 * lookups that rely on those directories. The two SendEmail overloads build an XML mail
 * description and pass it either to a cloud sender or, through a temp file, to an external client
 * executable.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Xml;
using System.Reflection;
using System.Globalization;

namespace ZENTAVEL
{
    static class Helper
    {
        /// <summary>
        /// Static fields shared by every caller. Those without an initializer hold their type
        /// defaults (false, 0 or null) until they are assigned.
        /// </summary>
        internal static bool PrintReport = false;
        internal static bool AskForPrinter = false;
        internal static bool UsePdfPrinting = false;
        internal static bool Administrator;
        internal static readonly int paddCnt = 35;
        internal static bool ClientServer;
        internal static bool ModuleInstalled;
        internal static bool ReportDesigner;
        internal static bool TimeOutRequired;
        internal static bool CoUsesEmailClient;

        internal static int UserCount;

        internal static string CompanyId;
        internal static string IniFile;
        internal static string IpAddress;
        internal static string LanguageCode;
        /// <summary>
        /// An empty value turns off file logging in AddToLogFile, and only the trace message is
        /// written.
        /// </summary>
        internal static string LogFile = string.Empty;
        internal static string ParentId;
        internal static string PortNumber;
        internal static string PrimaryRole;
        internal static string ShortDateFormat;
        internal static string Server;
        internal static string UserCode;
        internal static string UserLoginCode;
        internal static string UserGroup;
        internal static string UserName;
        internal static string UserNetCode;


        internal static string WrkFile;
        /// <summary>
        /// These three defaults are replaced by the directories that LoadAssemblyResolve derives at
        /// run time.
        /// </summary>
        internal static string BELMEVELBaseDirectory = @"C:\RND700\BASE\";
        internal static string BELMEVELBaseControlsDirectory = @"C:\RND700\BASE\Controls\";
        internal static string BELMEVELBaseManagedAssemblies = @"C:\RND700\BASE\ManagedAssemblies\";
        /// <summary>
        /// Passed as the trace category with every message from WriteTraceMessage.
        /// </summary>
        internal static string traceSource = "BELMEVEL SRS Document Printing preview";

        /// <summary>
        /// Never throws. Any failure, including a null message failing at TrimEnd, is swallowed
        /// after the trace write, so no line is written.
        /// </summary>
        internal static void AddToLogFile(string LogMessage)
        {
            try
            {
                Helper.WriteTraceMessage(LogMessage);

                if (!String.IsNullOrEmpty(Helper.LogFile))
                {

                    // Line shape: "dd/MM/yyyy - HH:mm:ss - message". When the message is empty the
                    // dash is left out, and the line ends with the timestamp and two spaces.
                    string sLogLine = DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss") + " " + (String.IsNullOrEmpty(LogMessage) ? string.Empty : "-") + " " + LogMessage.TrimEnd();
                    // Opened in append mode and closed after each line, so the file is not held
                    // open between calls.
                    StreamWriter writer = new StreamWriter(Helper.LogFile, true);
                    writer.WriteLine(sLogLine);
                    writer.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns the input string as passed, whatever StripAmpersand is set to.
        /// </summary>
        internal static string GetTranslation(string StringToTranslate, bool StripAmpersand)
        {
            try
            {
                return StringToTranslate;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the first node that matches the XPath. When there is no match it throws if
        /// FailIfNull is set and returns null otherwise. The path is evaluated twice, once for the
        /// test and once for the result.
        /// </summary>
        internal static XmlNode GetXmlNode(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull)
        {
            try
            {
                if (xmlDoc.SelectSingleNode(NodePath) == null)
                    if (FailIfNull)
                        throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                    else
                        return null;

                return xmlDoc.SelectSingleNode(NodePath);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the trimmed inner text of the first XPath match with any CDATA wrapper removed.
        /// A missing node throws when FailIfNull is set and returns DefaultValue otherwise.
        /// </summary>
        internal static string GetXmlNodeValue(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                XmlNode aNode = xmlDoc.SelectSingleNode(NodePath);

                if (aNode == null & FailIfNull)
                    throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing." ,NodeName));

                return (aNode == null) ? DefaultValue : StripCDATA(aNode.InnerText.Trim());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the XPath overload, but works on a node already found, so a null aNode stands
        /// for the missing value.
        /// </summary>
        internal static string GetXmlNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                if (aNode == null & FailIfNull)
                    throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));

                return (aNode == null) ? DefaultValue : StripCDATA(aNode.InnerText.Trim());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Empty text counts as false. Otherwise Convert.ToBoolean accepts "true" or "false" in any
        /// case and throws FormatException for any other text. The default is used only when the
        /// node itself is null.
        /// </summary>
        internal static bool GetXmlNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                string sValue = string.Empty;

                if (aNode == null)
                {
                    if (FailIfNull)
                        throw new Exception( string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                }
                else
                    sValue = StripCDATA(aNode.InnerText.Trim());
                // Example: inner text " True " is trimmed to "True" and gives true, and empty text
                // gives false.
                return (aNode == null) ? DefaultValue : System.Convert.ToBoolean(String.IsNullOrEmpty(sValue) ? "false" : sValue);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A null node and a missing attribute are treated the same way. The trimmed attribute
        /// value must parse as an Int32, or Convert throws.
        /// </summary>
        internal static int GetXmlAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, int DefaultValue)
        {
            try
            {
                XmlNode aAttr = (aNode == null) ? null : aNode.Attributes.GetNamedItem(AttrName);
                if (aAttr == null & FailIfNull)
                    throw new Exception( string.Format("Invalid XML document.  '{0}' value is missing.", AttrName));

                return (aAttr == null) ? DefaultValue : System.Convert.ToInt32(aAttr.Value.Trim());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// String form of the attribute reader: returns the trimmed attribute value with no CDATA
        /// handling.
        /// </summary>
        internal static string GetXmlAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                XmlNode aAttr = (aNode == null) ? null : aNode.Attributes.GetNamedItem(AttrName);
                if (aAttr == null & FailIfNull)
                    throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", AttrName));


                return (aAttr == null) ? DefaultValue : aAttr.Value.Trim();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Mirrors the boolean node reader: an attribute that is present but empty gives false, and
        /// the default is used only when the attribute is absent.
        /// </summary>
        internal static bool GetXmlAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, bool DefaultValue)
        {
            try
			{
                string sValue = string.Empty;
                XmlNode aAttr = (aNode == null) ? null : aNode.Attributes.GetNamedItem(AttrName);

                if (aAttr == null)
                {
                    if (FailIfNull)
                        throw new Exception(String.Format("Invalid XML document.  '{0}' value is missing.", AttrName));
                }
                else
                    sValue = aAttr.Value.Trim();

                return (aAttr == null) ? DefaultValue : System.Convert.ToBoolean(String.IsNullOrEmpty(sValue) ? "false" : sValue);
			}
			catch
			{
				throw;
			}
        }

		/// <summary>
		/// Picks the external mail client executable from the application's startup folder.
		/// UserEmailClient.exe is preferred whenever it exists, and the registry is then never
		/// read.
		/// </summary>
		internal static string GetEmailClientName()
		{
			RegistryKey oKey = null;

			try
			{
				string sStartupPath = System.Windows.Forms.Application.StartupPath;
				string sClientName = System.IO.Path.Combine(sStartupPath,"UserEmailClient.exe");

				if (!File.Exists(sClientName))
				{
					sClientName = System.IO.Path.Combine(sStartupPath,"BELMEVELEmailClient.exe");

                    // Opened read-only from the local-machine hive. A missing key leaves the
                    // 32-bit client name in place.
                    oKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\14.0\Outlook");

					if (oKey != null)
					{
						foreach(string sValueName in oKey.GetValueNames())
						{
							// Compares at most the first seven characters of each value name with
							// "bitness", ignoring case, and needs the value to be "x64", ignoring
							// case, before switching to the 64-bit client.
							if (string.Compare(sValueName, 0, "bitness", 0, 7, true) == 0 && 
								string.Compare(oKey.GetValue(sValueName).ToString(), "x64", true) == 0)
							{
                                sClientName = System.IO.Path.Combine(sStartupPath, "BELMEVELEmailClient64.exe");                                
							}
						}
					}
				}
				return sClientName;
			}
			catch
			{
				throw;
			}
			finally
			{
				// Runs on both success and failure, so the registry handle is always released.
				if (oKey != null)
				{
					oKey.Close();
					oKey = null;
				}
			}
		}

		/// <summary>
		/// The referenced-assembly names are only traced as a diagnostic. Each call adds the
		/// resolve handler again.
		/// </summary>
		internal static void LoadAssemblyResolve()
		{
			try
			{
				AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

				foreach (AssemblyName item in referencedAssemblies)
				{
					System.Diagnostics.Trace.WriteLine("Assembly.Name:     " + item.Name);
					System.Diagnostics.Trace.WriteLine("Assembly.FullName: " + item.FullName);
				}


				// Example: a location of C:\RND700\BASE\ManagedAssemblies\X.dll is cut to
				// C:\RND700\BASE\ManagedAssemblies, its parent C:\RND700\BASE is taken, and a
				// trailing separator is added. That gives the Controls and ManagedAssemblies paths
				// below.
				BELMEVELBaseDirectory = System.Reflection.Assembly.GetExecutingAssembly().Location;
				BELMEVELBaseDirectory = BELMEVELBaseDirectory.Substring(0,BELMEVELBaseDirectory.LastIndexOf(Path.DirectorySeparatorChar)); // C:/RND700/BASE/ManagedAssemblies
				BELMEVELBaseDirectory = System.IO.Directory.GetParent(BELMEVELBaseDirectory).ToString() + Path.DirectorySeparatorChar;
				BELMEVELBaseControlsDirectory = BELMEVELBaseDirectory + "Controls" + Path.DirectorySeparatorChar;
				BELMEVELBaseManagedAssemblies = BELMEVELBaseDirectory + "ManagedAssemblies" + Path.DirectorySeparatorChar;

				System.AppDomain.CurrentDomain.AssemblyResolve +=new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			}
			catch
			{
				throw;
			}
		}
		/// <summary>
		/// Called only for assemblies the runtime could not find by itself. Returning null lets the
		/// load fail in the usual way, and any exception here also ends in null instead of
		/// propagating.
		/// </summary>
		private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			try
			{
				System.Diagnostics.Trace.WriteLine("CurrentDomain_AssemblyResolve - args.Name: " + args.Name);

				if (!String.IsNullOrEmpty(Helper.BELMEVELBaseDirectory))
				{
					string strName = args.Name;
					// The lowercase copy keeps the full display name for the prefix tests, while
					// strName keeps the original casing for building file names.
					string strNameLower = strName.ToLower();

					// Cuts "Name, Version=..., Culture=..." down to the simple name, which is used
					// as the file name.
					if (args.Name.Contains(","))
						strName = strName.Substring(0, strName.IndexOf(","));
					
					// Build assemblyfilename
					string assemblyfilename = string.Empty;

					// DevExpress assemblies are loaded from the Controls folder. Resource
					// satellite assemblies are tested first, so they keep their own names, and
					// each other recognised family maps to a fixed file. A DevExpress name that
					// matches none of the branches leaves the path empty, so File.Exists fails and
					// null is returned.
					if (strNameLower.StartsWith("devexpress"))
					{
						if (strNameLower.Contains(".resources"))
							assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, strName + ".dll");
						else if (strNameLower.StartsWith("devexpress.data"))
							assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.Data.v15.2.dll");
                        else if (strNameLower.StartsWith("devexpress.pdf"))
                            if (strNameLower.Contains("drawing"))
                                assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.Pdf.v15.2.Drawing.dll");
                            else
                                assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.Pdf.v15.2.Core.dll");
						else if (strNameLower.StartsWith("devexpress.printing"))
                            assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.Printing.v15.2.Core.dll");
                        else if (strNameLower.StartsWith("devexpress.utils"))
							assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.Utils.v15.2.dll");
						else if (strNameLower.StartsWith("devexpress.xtrabars"))
							assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.XtraBars.v15.2.dll");
						else if (strNameLower.StartsWith("devexpress.xtraeditors"))
                            assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.XtraEditors.v15.2.dll");
                        else if (strNameLower.StartsWith("devexpress.xtrapdfviewer"))
                            assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.XtraPdfViewer.v15.2.dll");
						else if (strNameLower.StartsWith("devexpress.xtratreelist"))
							assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.XtraTreeList.v15.2.dll");
						else if (strNameLower.StartsWith("devexpress.images"))
							assemblyfilename = Path.Combine(BELMEVELBaseControlsDirectory, "DevExpress.Images.v15.2.dll");
					}
					else
					{
						// Any other assembly is looked up as <simple name>.dll directly under the
						// base directory.
						assemblyfilename = Path.Combine(BELMEVELBaseDirectory, strName + ".dll");
					}
					System.Diagnostics.Trace.WriteLine("CurrentDomain_AssemblyResolve - assemblyfilename: " + assemblyfilename);

					// Attempt to load the corresponding file
					if (File.Exists(assemblyfilename))
					{
						System.Diagnostics.Trace.WriteLine("CurrentDomain_AssemblyResolve - assemblyfilename found");
						// LoadFrom is used because the file lies outside the application's normal
						// probing paths.
						return System.Reflection.Assembly.LoadFrom(assemblyfilename);
					}
				
				}

				
				return null;
			}
			catch
			{
                return null;
			}
		}

		/// <summary>
		/// Copies the attachment into the temp folder, overwriting any earlier copy, and then mails
		/// it with the item shown to the user. Example: C:\out\r1.pdf with CustomFileName "Invoice"
		/// becomes %TEMP%\Invoice.pdf, and with no custom name it becomes %TEMP%\r1.pdf.
		/// </summary>
		internal static void SendEmail(string msgTo, string msgAttachment, string msgSubject, string CustomFileName)
		{
			try
			{
				string sAttachmentPath = string.Empty;
				if (string.IsNullOrEmpty(CustomFileName))
				{
					sAttachmentPath = Path.Combine(Path.GetTempPath(),Path.GetFileName(msgAttachment));
				}
				else
				{
					sAttachmentPath = Path.Combine(Path.GetTempPath(),CustomFileName + Path.GetExtension(msgAttachment));
				}
				File.Copy(msgAttachment,sAttachmentPath,true);

				Helper.SendEmail(string.Empty, msgTo, string.Empty, string.Empty, msgSubject, string.Empty, new string[] { sAttachmentPath }, false, true);
			}
			catch
			{
				throw;
			}
		}

        /// <summary>
        /// Builds the mail as XML, with the fields in CDATA sections, and sends it by one of two
        /// routes. The process-wide current directory is captured first and restored in the finally
        /// block.
        /// </summary>
        internal static void SendEmail(string msgFrom, string msgTo, string msgCC, string msgBcc, string msgSubject, string msgBody, string[] msgAttachments, Boolean attachByVal, Boolean ShowMailItem)
        {
            string sCurrentDir = string.Empty;

            StringBuilder sb = null;

            try
            {
                Helper.AddToLogFile("BELMEVELDocumentPrinting.Helper.SendMail");

                string sEmailTo = string.Empty;
                // Removes one trailing separator: "a@x;b@y;" becomes "a@x;b@y". Bcc gets no such
                // trimming.
                if (msgTo.EndsWith(";"))
                    sEmailTo = msgTo.Substring(0, msgTo.LastIndexOf(';'));
                else
                    sEmailTo = msgTo;

                string sEmailCC = string.Empty;
                if (msgCC.EndsWith(";"))
                    sEmailCC = msgCC.Substring(0, msgCC.LastIndexOf(';'));
                else
                    sEmailCC = msgCC;


                sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"Windows-1252\"?>");
                // The Show attribute holds Boolean.ToString output, so it is "True" or "False".
                sb.Append("<OutLook><EmailItems><EmailItem Show='" + ShowMailItem.ToString() + "'>");
                sb.Append("<To><![CDATA[" + sEmailTo + "]]></To>");
                sb.Append("<CC><![CDATA[" + sEmailCC + "]]></CC>");
                sb.Append("<Bcc><![CDATA[" + msgBcc + "]]></Bcc>");
                sb.Append("<Subject><![CDATA[" + msgSubject + "]]></Subject>");
                sb.Append("<Body><![CDATA[" + msgBody + "]]></Body>");
                sb.Append("<Attachments>");
                // Each attachment path becomes its own Attachment element, and an empty array
                // leaves an empty Attachments element.
                foreach (string sAttachment in msgAttachments)
                {
                    sb.Append("<Attachment><![CDATA[" + sAttachment + "]]></Attachment>");
                }
                sb.Append("</Attachments>");
                sb.Append("</EmailItem></EmailItems></OutLook>");

                sCurrentDir = System.IO.Directory.GetCurrentDirectory();
            }
            catch
            {
                throw;
            }

            try
            {
                // When either cloud flag is set, the XML string is passed straight to the cloud
                // sender and no temp file or process is used.
                if (ZENTAVEL.EmailExport.CloudEmail.IsOffice365 || ZENTAVEL.EmailExport.CloudEmail.IsGoogleDocs)
                {
                    ZENTAVEL.EmailExport.CloudEmail.SendEmailViaCloud(sb.ToString());
                }
                else
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // Loading the text into an XmlDocument checks that it is well-formed before it
                    // is saved. Email.xml in the temp folder is overwritten on every send.
                    xmlDoc.LoadXml(sb.ToString());
                    xmlDoc.Save(System.IO.Path.GetTempPath() + "Email.xml");

                    // The path is quoted so that a temp folder with spaces reaches the client as
                    // one argument. Process.Start returns without waiting for the client to
                    // finish.
                    System.Diagnostics.Process.Start(new ProcessStartInfo(GetEmailClientName(), "\"" + System.IO.Path.GetTempPath() + "Email.xml" + "\""));
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs after either route, even when sending throws.
                System.IO.Directory.SetCurrentDirectory(sCurrentDir);
                sCurrentDir = null;
            }
        }
        /// <summary>
        /// The message is used as a composite format string with no arguments, so a message with
        /// unmatched braces makes Format throw, and the empty catch drops it without notice.
        /// </summary>
        internal static void WriteTraceMessage(string Message)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine(String.Format(CultureInfo.CurrentCulture, Message), traceSource);
            }
            catch { }
        }


        /// <summary>
        /// Example: "&lt;![CDATA[abc]]&gt;" has length 15 and its last '[' is at index 8. The
        /// substring therefore starts at 9 and takes 15 - 12 = 3 characters, giving "abc"; the 12
        /// is the 9 prefix characters plus the 3 suffix characters. Text without the prefix is
        /// returned unchanged.
        /// </summary>
        private static string StripCDATA(string sValue)
        {
            try
            {
                return sValue.StartsWith("<![CDATA[") ? sValue.Substring(sValue.LastIndexOf('[') + 1, sValue.Length - 12) : sValue;	
            }
            catch
            {
                throw;
            }
        }
    }							
}
