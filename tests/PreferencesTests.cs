/*
 * Checks that SerializeHelper saves and loads a list through isolated storage, and that a file cut
 * off mid-element loads as null instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using Xunit;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void ATruncatedSavedFileLoadsAsNothing()
        {
            const string path = "core-data-truncated.xml";
            Assert.True(SerializeHelper<List<string>>.Save(path, new List<string> { "away", "busy" }));
            Assert.Equal(new[] { "away", "busy" }, SerializeHelper<List<string>>.Load(path));

            // Overwrites the same path in the user's domain store, the store that Load reads back
            // from.
            using (var store = IsolatedStorageFile.GetUserStoreForDomain())
            using (var writer = new StreamWriter(new IsolatedStorageFileStream(path, FileMode.Create, store)))
                writer.Write("<?xml version=\"1.0\"?><ArrayOfString><string>aw");
            Assert.Null(SerializeHelper<List<string>>.Load(path));
        }
    }
}
