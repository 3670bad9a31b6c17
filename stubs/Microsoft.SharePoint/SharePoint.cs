// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), holding only the members that
// the stsadm commands in src/ call. The farm's sites, lists and event receivers are kept in farm.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.StsAdmin
{
    public interface ISPStsadmCommand
    {
        string GetHelpMessage(string command);
        int Run(string command, StringDictionary keyValues, out string output);
    }
}

namespace Microsoft.SharePoint.Utilities
{
    // Stand-in: src/ imports this namespace and calls nothing in it.
    public static class SPUtility
    {
    }
}

namespace Microsoft.SharePoint.Administration
{
    // Stand-in for the farm's store: farm.xml in the running program's folder.
    public static class SPFarm
    {
        public static string FilePath => Path.Combine(AppContext.BaseDirectory, "farm.xml");

        public static XDocument Load() => XDocument.Load(FilePath);

        public static void Save(XDocument farm) => farm.Save(FilePath);
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only six item events here; SharePoint's enum has many more members, such as ItemCheckingIn.
    /// </summary>
    public enum SPEventReceiverType
    {
        ItemAdding,
        ItemUpdating,
        ItemDeleting,
        ItemAdded,
        ItemUpdated,
        ItemDeleted
    }

    /// <summary>
    /// Not IDisposable here, unlike SharePoint's SPSite, and each new SPSite reads farm.xml again.
    /// </summary>
    public class SPSite
    {
        private readonly XElement site;

        public SPSite(string url)
        {
            site = SPFarm.Load().Root.Elements("site").FirstOrDefault(s =>
                string.Equals(s.Attribute("url").Value.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (site == null) throw new FileNotFoundException("No site at " + url + " in this farm.");
        }

        public SPWeb OpenWeb() => new SPWeb(site);
    }

    public class SPWeb
    {
        internal SPWeb(XElement site) { Lists = new SPListCollection(site); }

        public SPListCollection Lists { get; }
    }

    public class SPListCollection
    {
        private readonly XElement site;

        internal SPListCollection(XElement site) { this.site = site; }

        public SPList this[string title] => new SPList(
            site.Elements("list").FirstOrDefault(l => l.Attribute("title").Value == title)
            ?? throw new ArgumentException("List '" + title + "' does not exist at this site."));
    }

    public class SPList
    {
        internal SPList(XElement list) { EventReceivers = new SPEventReceiverDefinitionCollection(list); }

        public SPEventReceiverDefinitionCollection EventReceivers { get; }
    }

    public class SPEventReceiverDefinitionCollection : IEnumerable
    {
        private readonly XElement list;

        internal SPEventReceiverDefinitionCollection(XElement list) { this.list = list; }

        private List<SPEventReceiverDefinition> Items =>
            list.Elements("receiver").Select(r => new SPEventReceiverDefinition(r)).ToList();

        public int Count => Items.Count;

        public SPEventReceiverDefinition this[int index] => Items[index];

        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            if (Assembly.Load(assembly).GetType(className) == null)
                throw new TypeLoadException("Could not load type '" + className + "' from assembly '" + assembly + "'.");
            list.Add(new XElement("receiver", new XAttribute("id", Guid.NewGuid()), new XAttribute("type", receiverType),
                new XAttribute("assembly", assembly), new XAttribute("class", className)));
            SPFarm.Save(list.Document);
        }
    }

    public class SPEventReceiverDefinition
    {
        private readonly XElement receiver;

        internal SPEventReceiverDefinition(XElement receiver) { this.receiver = receiver; }

        public Guid Id => Guid.Parse(receiver.Attribute("id").Value);

        public string Class => receiver.Attribute("class").Value;

        public SPEventReceiverType Type => Enum.Parse<SPEventReceiverType>(receiver.Attribute("type").Value);

        public void Delete()
        {
            XDocument farm = receiver.Document;
            receiver.Remove();
            SPFarm.Save(farm);
        }
    }
}
