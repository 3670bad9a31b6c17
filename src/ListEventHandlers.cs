/*
 * Prints every event receiver registered on a SharePoint list. Run checks the two arguments, opens
 * the web for the site URL and the list by title, and appends three lines per receiver: its class,
 * its event type and its GUID, followed by a blank line. A list with no receivers gets its own
 * message, errors are mapped to text from the base exception, and Run returns 1 on every path.
 */
using System;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using Microsoft.SharePoint.StsAdmin;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace SOLVOFEN.SharePoint.STSExtensions
{
    class ListEventHandlers : ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            return "\r\t-siteurl <url>\r\n\t-listname <name>\r\n";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = string.Empty;
            int errorCode = 0;

            if (!keyValues.ContainsKey("siteurl")) { output += "\r\nMissing required argument: siteurl.\r"; errorCode += 1; }
            if (!keyValues.ContainsKey("listname")) { output += "\r\nMissing required argument: listname.\r"; errorCode += 1; }

            if (errorCode == 0)
            {
                try
                {
                    //load site and list
                    SPSite site = new SPSite(keyValues["siteurl"]);
                    SPList list = site.OpenWeb().Lists[keyValues["listname"]];

                    if (list.EventReceivers.Count > 0)
                    {
                        foreach (SPEventReceiverDefinition eventReceiver in list.EventReceivers)
                        {
                            output += eventReceiver.Class + "\r\n";
                            output += eventReceiver.Type.ToString() + " Event\r\n";
                            // The GUID is printed in the Guid.ToString form that the delete
                            // command compares against, so it can be copied there as it stands.
                            output += "Event Handler GUID: " + eventReceiver.Id + "\r\n\r\n";
                        }
                    }
                    else
                    {
                        output += "The list specified does not have any installed event handlers.";
                    }
                }
                catch (Exception ex)
                {
                    // Matching runs over the base exception's ToString, type and stack trace
                    // included; both tests can append, and the raw message is used only when
                    // neither matched.
                    if (ex.GetBaseException().ToString().Contains("SPSite"))
                    {
                        output += "Site url specified is invalid or cannot be loaded.";
                    }
                    if (ex.GetBaseException().ToString().Contains("SPList"))
                    {
                        output += "List name specified is invalid or cannot be found.";
                    }
                    if (output.Length == 0)
                    {
                        output += ex.GetBaseException().Message;
                    }

                }
            }
            else
            {
                output += "\r\n\r\nstsadm -o listeventhandlers\r\n";
                output += GetHelpMessage("");
            }
            return 1;
        }
    }
}
