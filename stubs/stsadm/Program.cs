// Stand-in for SharePoint's stsadm.exe, doing the host's part for extension commands and no more: it starts the
// class that a stsadmcommands.*.xml in its own folder registers for -o NAME, or prints its help for -help NAME.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.StsAdmin;

StringDictionary keyValues = new StringDictionary();
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("-"))
        keyValues[args[i].Substring(1)] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : string.Empty;
}

string name = keyValues["o"] ?? keyValues["help"];
XElement registered = Directory.GetFiles(AppContext.BaseDirectory, "stsadmcommands.*.xml")
    .SelectMany(file => XDocument.Load(file).Root.Elements("command"))
    .FirstOrDefault(entry => (string)entry.Attribute("name") == name);
if (registered == null)
{
    Console.Error.WriteLine("Command line error.");
    return 1;
}

ISPStsadmCommand command = (ISPStsadmCommand)Activator.CreateInstance(Type.GetType(registered.Attribute("class").Value, true));
if (!keyValues.ContainsKey("o"))
{
    Console.WriteLine("stsadm -o " + name + "\r\n" + command.GetHelpMessage(name));
    return 0;
}

int result = command.Run(name, keyValues, out string output);
(result == 0 ? Console.Out : Console.Error).WriteLine(output);
return result;
