/*
 * Saves and loads an XML-serialized T in the user's domain-scoped isolated storage. Both
 * operations open the store through GetFile, which also creates every directory level of the path,
 * then open an IsolatedStorageFileStream and run XmlSerializer over it. Errors are swallowed. Load
 * returns default(T) and Save returns false when the path is empty, the store cannot be opened,
 * the file cannot be opened or the listed serialization exceptions occur. Each call closes the
 * store it opened.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace Yahoo.Messenger.SelreVio
{
    public static class SerializeHelper<T>
    {
        /// <summary>
        /// Returns null for an empty path. If directory creation throws one of the caught
        /// exceptions, the store already opened is still returned.
        /// </summary>
        static IsolatedStorageFile GetFile(string path)
        {
            if (path == "")
            {
                return null;
            }

            IsolatedStorageFile file = null;
            try
            {
                file = IsolatedStorageFile.GetUserStoreForDomain();
                if (null != file)
                {
                    CreateDir(path, file);
                }
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (System.Security.SecurityException) { }
            catch (IsolatedStorageException) { }

            return file;
        }
        /// <summary>
        /// Example: "a\b\c.xml" has directory "a\b", so "a" and then "a\b" are each created when
        /// missing. Only backslash separates levels. A bare file name gives an empty directory,
        /// which the empty check skips.
        /// </summary>
        static void CreateDir(string path, IsolatedStorageFile file)
        {
            char[] separator = { '\\' };
            string dirname = Path.GetDirectoryName(path); // remove the filename
            string[] splits = dirname.Split(separator);
            int num = splits.Length;
            int i = 0;

            string dirtoBeCreated = splits[0];

            while ((i < num))
            {
                if (dirtoBeCreated != null && dirtoBeCreated != "" && file.GetDirectoryNames(dirtoBeCreated).Length == 0)
                {
                    file.CreateDirectory(dirtoBeCreated);
                }
                ++i;
                if (i == num)
                {
                    break;
                }
                dirtoBeCreated = dirtoBeCreated + "\\" + splits[i];
            }
        }
        static FileStream GetStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return GetStream(path, mode, access, share, GetFile(path));
        }
        /// <summary>
        /// Returns null for a null store or when opening throws one of the three caught exceptions;
        /// other exceptions reach the caller.
        /// </summary>
        static IsolatedStorageFileStream GetStream(string path, FileMode mode, FileAccess access, FileShare share, IsolatedStorageFile file)
        {
            if (file == null)
            {
                return null;
            }
            IsolatedStorageFileStream stream = null;
            try
            {
                stream = new IsolatedStorageFileStream(path, mode, access, share, file);
            }
            catch (ArgumentException) { }
            catch (IsolatedStorageException) { }
            catch (FileNotFoundException) { }

            return stream;
        }

        public static T Load(string path)
        {
            T obj = default(T);
            if (path == "")
            {
                return obj;
            }

            IsolatedStorageFile file = GetFile(path);
            if (file == null)
            {
                return obj;
            }

            // A missing file makes the open fail with a caught exception, giving a null stream, so
            // Load returns default(T).
            FileStream stream = GetStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, file);
            if (null != stream)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    // XmlSerializer reports malformed or mismatched XML as
                    // InvalidOperationException, which is caught below.
                    obj = (T)serializer.Deserialize(stream);

                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (XmlException) { }
                catch (InvalidOperationException) { }
                finally
                {
                    stream.Close();
                }
            }

            // If we created the storeage, it may not have 
            // contained a file.  In that case, close it to 
            // clean up resources.
            file.Close();

            return obj;
        }
        public static bool Save(string path, T obj)
        {
            if (path == "")
            {
                return false;
            }

            IsolatedStorageFile file = GetFile(path);
            if (file == null)
            {
                return false;
            }

            bool retVal = false;
            // FileMode.Create replaces any existing file's contents.
            FileStream stream = GetStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, file);
            if (null != stream)
            {
                // Writes the XML as UTF-8 text.
                StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8);
                if (null != writer)
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(T));
                        serializer.Serialize(writer, obj);
                        // Closing the writer flushes buffered text into the file before success is
                        // reported; it also closes the stream, so the later stream.Close has
                        // nothing left to do.
                        writer.Close();
                        retVal = true;
                    }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (XmlException) { }
                }
                stream.Close();
            }
            file.Close();
            return retVal;
        }
    }
}
