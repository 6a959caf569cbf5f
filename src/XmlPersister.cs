/*
 * Serializes objects to and from XML files named after filename under the application's base
 * directory, optionally in a subfolder, and to and from strings. Save and Load are Synchronized
 * static methods, so both lock on the type and never overlap. Load rethrows corrupt-file errors,
 * which callers answer by deleting the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;


namespace InteractiveSurfaceDetectionSoftware
{
   class XmlPersister
    {
        private static string _BasePath = AppDomain.CurrentDomain.BaseDirectory;
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Save<T>(string folder ,string filename, ref T item)
        {
            //build the serializer and filestreamer
            XmlSerializer serializer;
            FileStream file;
            // The serializer follows item's runtime type, so a null item throws here.
            serializer = new XmlSerializer(item.GetType());

            // Only an access error is caught and reported as a warning; other IO and serialization
            // errors reach the caller.
            try
            {
                //set the correct folders
                if (String.IsNullOrEmpty(folder))
                {
                    // FileMode.Create truncates an existing file, so each save replaces the whole
                    // contents.
                    file = new FileStream(_BasePath + Path.DirectorySeparatorChar + filename + ".xml",
                                          FileMode.Create, FileAccess.Write);
                }
                else
                {
                    file = new FileStream(
                        _BasePath + Path.DirectorySeparatorChar + folder + Path.DirectorySeparatorChar + filename + ".xml",
                        FileMode.Create, FileAccess.Write);
                }

                //serialize into the file stream, dispose the file stream
                using (file)
                {
                    serializer.Serialize(file, item);
                }
            }
            catch (UnauthorizedAccessException)
            {
                //output a warning
                InteractiveSurfaceController.Instance.SendFeedback("Depth not saved due to access violation",MessageTypes.WARNING);
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Load<T>(string folder,string filename, ref T item)
        {
            // A missing file is not an error: item becomes default(T), which is null for reference
            // types, and callers must check for that. This returns before GetType, so a null item
            // is accepted.
            if (!File.Exists(_BasePath + Path.DirectorySeparatorChar + folder + Path.DirectorySeparatorChar + filename + ".xml"))
            {
                item = default(T);
                return;
            }

            //build the serializer and filestreamer
            XmlSerializer serializer = new XmlSerializer(item.GetType());
            FileStream file;

            // Without a folder the file opens read-write; with one it must already exist and opens
            // read-only.
            if (String.IsNullOrEmpty(folder))
            {
                file = new FileStream(_BasePath + Path.DirectorySeparatorChar + filename +".xml",FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
            else
            {
                file = new FileStream(_BasePath + Path.DirectorySeparatorChar + folder + Path.DirectorySeparatorChar + filename + ".xml", FileMode.Open, FileAccess.Read);
            }

            //deserialize into the target object, and dispose the file stream
            try
            {
                item = (T) serializer.Deserialize(file);
            }
            catch(System.InvalidOperationException e)
            {
                // Malformed XML surfaces as InvalidOperationException and is rethrown with the
                // original exception as inner. The stream is disposed either way.
                throw new InvalidOperationException("XML file is currupted.",e);
            }
            finally
            {
                file.Dispose();
            }
        }
        /// <summary>
        /// Uses stringbuilder and not a path!
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string ConvertToXml<T>(ref T item)
        {
            XmlSerializer serializer;

            // Not synchronized; the XML is built in memory rather than in a file.
            serializer = new XmlSerializer(item.GetType());

            StringWriter buffer = new StringWriter();

            serializer.Serialize(buffer, item);

            return buffer.ToString();
        }
        public static void ConvertFromXml<T>(ref T output, string xml)
        {
            XmlSerializer serializer;

            // output must already hold an instance, because its runtime type picks the serializer;
            // the result replaces it.
            serializer = new XmlSerializer(output.GetType());

            StringReader buffer = new StringReader(xml);

            output = (T) serializer.Deserialize(buffer);
        }
    }
}
