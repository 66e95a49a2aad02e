/*
 * Runs the built printing executable under mono as a child process against generated work files
 * and checks its exit code, output and side effects. It also drives Helper.SendEmail directly
 * against a local SMTP server. Run writes the work XML to a temporary file and passes that path as
 * the only argument. The SMTP test sets static CloudEmail fields that the other tests share, so it
 * restores IsOffice365 and stops the server in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ZENTAVEL.Tests
{
    public class EmailTests
    {
        /// <summary>
        /// Returns the child's exit code, and Output and Error carry everything it wrote, because
        /// both streams are read to the end before waiting for exit.
        /// </summary>
        private static int Run(string WorkXml, out string Output, out string Error)
        {
            string sWorkFile = Path.GetTempFileName();
            File.WriteAllText(sWorkFile, WorkXml);
            // The executable is expected beside the test assembly, and both paths are quoted so
            // that a path with spaces still arrives as one argument.
            ProcessStartInfo oStart = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BELMEVELDocumentPrinting.exe") + "\" \"" + sWorkFile + "\"");
            oStart.UseShellExecute = false;
            oStart.RedirectStandardOutput = true;
            oStart.RedirectStandardError = true;
            using (Process oProcess = Process.Start(oStart))
            {
                Error = oProcess.StandardError.ReadToEnd();
                Output = oProcess.StandardOutput.ReadToEnd();
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        [Fact]
        public void Start_EmailsTheDocumentThroughTheDesktopClient()
        {
            // Format "N" gives 32 hex digits without hyphens, so the name stays unique in the
            // shared temp folder checked below.
            string sFileName = "Invoice_" + Guid.NewGuid().ToString("N");
            // GetTempFileName creates an empty file, so appending .pdf yields a new path that
            // exists only once the next line writes the PDF header into it.
            string sDocument = Path.GetTempFileName() + ".pdf";
            string sLogFile = Path.GetTempFileName();
            File.WriteAllText(sDocument, "%PDF-1.4");
            string sOutput, sError;

            int iExitCode = Run("<DocumentPrinting><LogFile>" + sLogFile + "</LogFile><Email><To>a@example.com;b@example.com;</To><Subject>Invoice 000123</Subject>" +
                "<Attachment>" + sDocument + "</Attachment><FileName>" + sFileName + "</FileName></Email></DocumentPrinting>", out sOutput, out sError);

            Assert.Equal(0, iExitCode);
            // The work file ends the address list with a semicolon, and the expected line has it
            // removed, ending right after the second address.
            Assert.Contains("To: a@example.com;b@example.com" + Environment.NewLine, sOutput);
            Assert.Contains("Subject: Invoice 000123", sOutput);
            // The attachment is expected to be copied into the temp folder under the FileName
            // value, keeping the .pdf extension.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), sFileName + ".pdf")));
            Assert.Contains("BELMEVELDocumentPrinting.Helper.SendMail", File.ReadAllText(sLogFile));
        }

        [Fact]
        public void Start_FailsWhenTheWorkFileHasNoEmail()
        {
            string sOutput, sError;

            Assert.Equal(1, Run("<DocumentPrinting />", out sOutput, out sError));
            Assert.Contains("'Email' value is missing.", sError);
        }

        [Fact]
        public void SendEmail_SendsThroughTheCloudServer()
        {
            // Binding to port 0 lets the system pick a free port, and the listener is stopped so
            // the SMTP server can bind the same number.
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            string sMaildir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The aiosmtpd Mailbox handler stores each received message as a file in the maildir's
            // new folder, which is read back below.
            Process oServer = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + iPort + " -c aiosmtpd.handlers.Mailbox " + sMaildir) { UseShellExecute = false });
            try
            {
                // Polls up to 100 times, 100 ms apart, so the test waits about ten seconds at most
                // for the server to accept connections.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", iPort).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                string sFirst = Path.GetTempFileName(), sSecond = Path.GetTempFileName();
                EmailExport.CloudEmail.IsOffice365 = true;
                EmailExport.CloudEmail.Account = "printing@example.com";
                EmailExport.CloudEmail.Server = "127.0.0.1";
                EmailExport.CloudEmail.Port = iPort;
                EmailExport.CloudEmail.Ssl = false;

                Helper.SendEmail(string.Empty, "a@example.com;b@example.com;", "c@example.com", "d@example.com", "Invoice 000123", string.Empty, new string[] { sFirst, sSecond }, false, true);

                string sMessage = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(sMaildir, "new"))));
                Assert.Contains("To: a@example.com, b@example.com", sMessage);
                Assert.Contains("Cc: c@example.com", sMessage);
                // X-RcptTo is written by the mailbox handler from the envelope, so it shows that
                // the Cc and Bcc addresses were delivered too.
                Assert.Contains("X-RcptTo: a@example.com, b@example.com, c@example.com, d@example.com", sMessage);
                Assert.Contains("Subject: Invoice 000123", sMessage);
                Assert.Contains("filename=" + Path.GetFileName(sFirst), sMessage);
                Assert.Contains("filename=" + Path.GetFileName(sSecond), sMessage);
            }
            finally
            {
                // Resets the shared static flag so that later tests start from the default, and
                // killing the server ends the child process started above.
                EmailExport.CloudEmail.IsOffice365 = false;
                oServer.Kill();
            }
        }
    }
}
