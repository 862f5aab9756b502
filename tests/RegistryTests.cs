/*
 * Tests RegistryOperations: parsing the settings XML into RegistryOperation items, with defaults
 * filled in and path placeholders expanded, and saving them back to XML. It also checks the
 * failure codes for bad input, running from a read-only file, and the 1024-character cut on stored
 * strings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Tests
{
    public class RegistryTests
    {
        const string Xml = @"<settings><items>
  <item operation=""modify"" key=""Software\App"" name=""Path"" type=""REG_SZ"" value=""%APP_PATH%"" />
  <item operation=""remove key"" root=""HKLM"" key=""Software\Old"" />
  <item operation=""regasm"" value=""%APP_DIR%/Gadget.dll"" />
</items></settings>";

        /// <summary>
        /// Builds the operation list from an in-memory UTF-8 copy of the XML text.
        /// </summary>
        static RegistryOperations Load(string xml) => RegistryOperations.Create(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

        [Fact]
        public void StartupOperationsAreReadFromXmlWithTheAppPathExpanded()
        {
            string exe = Assembly.GetEntryAssembly().Location;
            var ops = Load(Xml).Operations;

            Assert.Equal(3, ops.Count);
            // A missing root attribute defaults to HKCU, "modify" maps to Set, REG_SZ maps to
            // String, and %APP_PATH% becomes the entry assembly's path.
            Assert.Equal((RegistryOperationType.Set, "HKCU", RegistryDataType.String, exe), (ops[0].Operation, ops[0].RootKeyName, ops[0].DataType, ops[0].Value));
            // With no type or name, the item gets Dword and an empty ValueName.
            Assert.Equal((RegistryOperationType.RemoveKey, "HKLM", RegistryDataType.Dword, ""), (ops[1].Operation, ops[1].RootKeyName, ops[1].DataType, ops[1].ValueName));
            // %APP_DIR% expands to the entry assembly's folder, and the rest of the value is kept
            // as written.
            Assert.Equal(Path.GetDirectoryName(exe) + "/Gadget.dll", ops[2].Value);

            var saved = new MemoryStream();
            Load(Xml).Save(saved);
            string text = Encoding.UTF8.GetString(saved.ToArray());
            Assert.Contains("operation=\"remove key\"", text);
            // Save keeps the XML spelling of operation names, and reloading the saved text yields
            // the same path and the RegAsm operation.
            Assert.Equal(exe, Load(text).Operations[0].Value);
            Assert.Equal(RegistryOperationType.RegAsm, Load(text).Operations[2].Operation);
        }

        [Fact]
        public void BadInputGivesNoOperationsOrAFailure()
        {
            Assert.Null(RegistryOperations.Create(null));
            Assert.Null(Load("<settings><items>"));
            // Null input, XML cut off mid-document and an unknown operation name all make Create
            // return null.
            Assert.Null(Load(@"<settings><items><item operation=""rename"" /></items></settings>"));
            Assert.Equal(RegistryOperationErrorCode.Failed, RegistryOperations.Execute(""));
            Assert.Equal(RegistryOperationErrorCode.Failed, RegistryOperations.Execute("<oops/>"));
            Assert.Equal(RegistryOperationErrorCode.Failed, RegistryOperations.ExecuteFromFile("/no/such/file.xml"));
            // An empty settings document has nothing to run and succeeds.
            Assert.Equal(RegistryOperationErrorCode.Success, Load("<settings/>").Execute());
            Assert.Equal(RegistryOperationErrorCode.Failed, RegistryOperations.Execute(Xml)); // no registry here
        }

        [Fact]
        public void AReadOnlyOperationsFileIsRun()
        {
            // Shows the fault only for a user without root's override of file permissions.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<settings/>");
            File.SetAttributes(path, FileAttributes.ReadOnly);
            try
            {
                Assert.Equal(RegistryOperationErrorCode.Success, RegistryOperations.ExecuteFromFile(path));
            }
            finally
            {
                // The ReadOnly attribute is cleared first so that File.Delete can remove the file.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        [Fact]
        public void StoredTextIsCutTo1024CharactersBeforeExpansion()
        {
            var op = new RegistryOperation(RegistryOperationType.Set, new string('k', 1500), "%APP_DIR%", RegistryDataType.String, new string('v', 1023) + "%APP_PATH%");
            Assert.Equal(1024, op.KeyName.Length);
            Assert.Equal(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), op.ValueName);
            // The cut happens before expansion: 1023 v's plus "%APP_PATH%" is cut to 1024
            // characters, leaving a lone "%" that no longer names a placeholder.
            Assert.Equal(new string('v', 1023) + "%", op.Value);
        }
    }
}
