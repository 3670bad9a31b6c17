/*
 * Registers an event receiver on a SharePoint list from stsadm arguments. Run checks all five
 * arguments, resolves the assembly's full name, opens the web for the site URL, finds the list by
 * title and adds the receiver for the parsed event type. Failures become messages in output, and
 * Run returns 1 on every path, so only the output text tells the outcome.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.StsAdmin;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace SOLVOFEN.SharePoint.STSExtensions
{
    public class AddEventHandler : ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            return "\r\t-siteurl <url>\r\n\t-listname <name>\r\n\t-assembly <name of GAC assembly>\r\n\t-class <class name>\r\n\t-eventtype <event receiver type>\r\n";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = string.Empty;
            int errorCode = 0;

            // Each absent key appends its own line and bumps the count, so e.g. missing siteurl
            // and class gives two messages, errorCode 2, and the usage text instead of any
            // SharePoint work.
            if (!keyValues.ContainsKey("siteurl")) { output += "\r\nMissing required argument: siteurl.\r"; errorCode += 1; }
            if (!keyValues.ContainsKey("listname")) { output += "\r\nMissing required argument: listname.\r"; errorCode += 1; }
            if (!keyValues.ContainsKey("assembly")) { output += "\r\nMissing required argument: assembly.\r"; errorCode += 1; }
            if (!keyValues.ContainsKey("class")) { output += "\r\nMissing required argument: class.\r"; errorCode += 1; }
            if (!keyValues.ContainsKey("eventtype")) { output += "\r\nMissing required argument: eventtype.\r\n"; errorCode += 1; }

            if (errorCode == 0)
            {
                try
                {
                    // FullName gives the fully qualified name, with version, culture and public
                    // key token, which the receiver is registered under; any exception from Load
                    // lands in the outer catch and gives the GAC message.
                    string assemblyFullName = Assembly.Load(keyValues["assembly"]).FullName;

                    try
                    {
                        //load site and list
                        SPSite site = new SPSite(keyValues["siteurl"]);
                        SPList list = site.OpenWeb().Lists[keyValues["listname"]];

                        //prepare new event handler
                        SPEventReceiverType eventType = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), keyValues["eventtype"]);

                        //add new event handler
                        list.EventReceivers.Add(eventType, assemblyFullName, keyValues["class"]);
                    }
                    catch (Exception ex)
                    {
                        // The base exception's ToString includes its type and stack trace, so
                        // these substring tests match on where the failure arose; several can
                        // match and append several messages, and the raw message is used only when
                        // none did.
                        if (ex.GetBaseException().ToString().Contains("SPSite")) { output += "Site url specified is invalid or cannot be loaded."; }
                        if (ex.GetBaseException().ToString().Contains("SPList")) { output += "List name specified is invalid or cannot be found."; }
                        if (ex.GetBaseException().ToString().Contains("Enum")) { output += "An invalid event type has been specified."; }
                        if (ex.GetBaseException().ToString().Contains("Could not load type")) { output += "An invalid class name has been specified."; }
                        if (output.Length == 0) { output += ex.GetBaseException().Message; }
                    }
                }
                catch
                {
                    output += "Assembly name specified was not found in the GAC.";
                }
            }
            else
            {
                output += "\r\nstsadm -o addeventhandler\r\n";
                output += GetHelpMessage("");
            }
            return 1;
        }
    }
}
