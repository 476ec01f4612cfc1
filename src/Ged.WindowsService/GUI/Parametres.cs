/*
 * Holds the service settings and saves them to and loads them from XML files with XmlSerializer.
 * Every public get/set property is written as an element. The two generic helpers open, serialize
 * or deserialize, and close the file in one call. Readers and writers are closed in finally
 * blocks.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace Ged.WindowsService.GUI
{
    public class parametres
    {
        public string login
        {
            get; set;
        }

        public string password
        {
            get; set;
        }

        public string account
        {
            get; set;
        }

        public int frequency
        {
            get; set;
        }

        public string pathOutput
        {
            get; set;
        }

        public string outputFormat
        {
            get; set;
        }

        public long LastId
        {
            get; set;
        }

        /// <summary>
        /// Nullable, so a settings file without this element loads as null.
        /// </summary>
        public DateTime? LastUpdate
        {
            get; set;
        }

        #region helper methods

        public static void WriteToXmlFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            TextWriter writer = null;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                // With append false, StreamWriter truncates the file, so each save replaces the
                // whole document.
                writer = new StreamWriter(filePath, append);
                serializer.Serialize(writer, objectToWrite);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        public static T ReadFromXmlFile<T>(string filePath) where T : new()
        {
            TextReader reader = null;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                // StreamReader throws if the file is missing; the exception reaches the caller
                // after the finally block runs.
                reader = new StreamReader(filePath);
                return (T)serializer.Deserialize(reader);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        #endregion

    }
}
