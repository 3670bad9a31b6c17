/*
 * Runs the addeventhandler, listeventhandlers and deleteeventhandler commands in process and
 * checks their exact output against the stub farm. The constructor rewrites farm.xml before each
 * test. Command creates the class registered under a name, as stsadm does. Stsadm turns a
 * space-separated line of key-value pairs into the dictionary that Run takes, and returns Run's
 * output. Valid puts a complete argument set first, so a test's own pairs, assigned later, replace
 * the defaults.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint.StsAdmin;
using Xunit;

namespace SOLVOFEN.SharePoint.STSExtensions.Tests
{
    /// <summary>
    /// Empty because only the name matters: the stub's Add looks the class up in this assembly and
    /// rejects a name it cannot find.
    /// </summary>
    public class TaskReceiver { }

    public class AuditReceiver { }

    // All tests share farm.xml beside the test assembly, so they stay in this one class, which xunit runs serially.
    public class CommandTests
    {
        const string Site = "http://localhost/sites/team";
        /// <summary>
        /// The test assembly's simple name, which the stub resolves with Assembly.Load.
        /// </summary>
        static readonly string Assembly = typeof(TaskReceiver).Assembly.GetName().Name;

        public CommandTests()
        {
            // xunit makes a new instance for each test, so each test starts from one site with two
            // lists and no receivers.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "farm.xml"),
                "<farm><site url='" + Site + "'><list title='Tasks' /><list title='Documents' /></site></farm>");
        }

        // Creates the command as stsadm does: the class registered under its name.
        static ISPStsadmCommand Command(string name)
        {
            // Single throws unless the name is registered exactly once, and Type.GetType with true
            // throws if the class cannot be resolved.
            string className = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "stsadmcommands.solvofen.xml"))
                .Root.Elements("command").Single(entry => (string)entry.Attribute("name") == name).Attribute("class").Value;
            return (ISPStsadmCommand)Activator.CreateInstance(Type.GetType(className, true));
        }

        static string Stsadm(string name, string arguments)
        {
            StringDictionary keyValues = new StringDictionary();
            string[] words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Words pair up as key then value, so an odd count throws. A later key replaces an
            // earlier one, which is how Valid("eventtype ItemDeleted") turns ItemAdding into
            // ItemDeleted. Trim makes '' an empty value.
            for (int i = 0; i < words.Length; i += 2) keyValues[words[i]] = words[i + 1].Trim('\'');
            // The return code is dropped; tests judge only the output.
            Command(name).Run(name, keyValues, out string output);
            return output;
        }

        // Valid arguments for every command, which a test's own arguments override.
        static string Valid(string arguments) =>
            "siteurl " + Site + " listname Tasks assembly " + Assembly + " class " + typeof(TaskReceiver).FullName +
            " eventtype ItemAdding " + arguments;

        static string[] Guids(string listing) =>
            Regex.Matches(listing, "Event Handler GUID: (\\S+)").Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void AddedReceiversAreListedWithClassTypeAndGuid()
        {
            Assert.Equal("", Stsadm("addeventhandler", Valid("")));
            Assert.Equal("", Stsadm("addeventhandler", Valid("eventtype ItemDeleted class " + typeof(AuditReceiver).FullName)));

            string listing = Stsadm("listeventhandlers", Valid(""));
            string[] guids = Guids(listing);
            Assert.Equal(2, guids.Distinct().Count(g => Guid.TryParse(g, out _)));
            // Receivers are listed in the order they were added. Each entry is the class, then the
            // type followed by " Event", then the GUID line and a blank line.
            Assert.Equal(typeof(TaskReceiver).FullName + "\r\nItemAdding Event\r\nEvent Handler GUID: " + guids[0] + "\r\n\r\n" +
                typeof(AuditReceiver).FullName + "\r\nItemDeleted Event\r\nEvent Handler GUID: " + guids[1] + "\r\n\r\n", listing);
        }

        [Fact]
        public void DeleteRemovesOnlyTheReceiverWithThatGuid()
        {
            Stsadm("addeventhandler", Valid(""));
            Stsadm("addeventhandler", Valid("class " + typeof(AuditReceiver).FullName));
            string[] guids = Guids(Stsadm("listeventhandlers", Valid("")));

            Assert.Equal("", Stsadm("deleteeventhandler", Valid("guid " + guids[0])));

            string listing = Stsadm("listeventhandlers", Valid(""));
            // Only the second GUID remains, so the delete matched by GUID rather than by position.
            Assert.Equal(new[] { guids[1] }, Guids(listing));
            Assert.StartsWith(typeof(AuditReceiver).FullName + "\r\n", listing);
        }

        [Theory]
        [InlineData("addeventhandler")]
        [InlineData("listeventhandlers")]
        [InlineData("deleteeventhandler")]
        public void MissingArgumentsGiveTheUsage(string name)
        {
            string usage = Command(name).GetHelpMessage(name);
            Assert.Contains("\t-listname <name>\r\n", usage);
            // With no pairs every required argument is missing. The output begins with the siteurl
            // and listname lines and ends with GetHelpMessage's usage, headed as stsadm heads it.
            string output = Stsadm(name, "");
            Assert.StartsWith("\r\nMissing required argument: siteurl.\r\r\nMissing required argument: listname.", output);
            Assert.EndsWith("stsadm -o " + name + "\r\n" + usage, output);
        }

        [Theory]
        [InlineData("addeventhandler", "siteurl http://localhost/sites/other", "Site url specified is invalid or cannot be loaded.")]
        [InlineData("addeventhandler", "listname Calendar", "List name specified is invalid or cannot be found.")]
        [InlineData("addeventhandler", "eventtype ItemChecked", "An invalid event type has been specified.")]
        [InlineData("addeventhandler", "class NoSuchReceiver", "An invalid class name has been specified.")]
        [InlineData("addeventhandler", "assembly NoSuchAssembly", "Assembly name specified was not found in the GAC.")]
        [InlineData("addeventhandler", "class ''", "The value cannot be an empty string. (Parameter 'name')")]
        [InlineData("listeventhandlers", "siteurl http://localhost/sites/other", "Site url specified is invalid or cannot be loaded.")]
        [InlineData("listeventhandlers", "listname Calendar", "List name specified is invalid or cannot be found.")]
        [InlineData("listeventhandlers", "listname Documents", "The list specified does not have any installed event handlers.")]
        [InlineData("deleteeventhandler", "siteurl http://localhost/sites/other guid 0", "Site url specified is invalid or cannot be loaded.")]
        [InlineData("deleteeventhandler", "listname Calendar guid 0", "List name specified is invalid or cannot be found.")]
        [InlineData("deleteeventhandler", "listname Documents guid 0", "The list specified does not have any installed event handlers.")]
        [InlineData("deleteeventhandler", "guid 00000000-0000-0000-0000-000000000000", "Event handler GUID specified is invalid or not found.")]
        public void MistakesGiveTheirMessage(string name, string arguments, string message)
        {
            // With one receiver on Tasks, Documents is the list with none, and a GUID that is not
            // among Tasks' receivers gives the not-found message. Rows that also pass guid 0 still
            // expect the site or list message.
            Stsadm("addeventhandler", Valid(""));
            Assert.Equal(message, Stsadm(name, Valid(arguments)));
        }
    }
}
