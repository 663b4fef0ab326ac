/*
 * Two small persistence helpers. Save_XMLObj serialises an object with an XmlSerializer built for
 * the given type, writing over the named file. Log appends one line, stamped with the local time,
 * to BRASAREL.log in the Logs folder.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using CSR;

namespace BRASAREL
{
    public static class Archive
    {
        public static void Save_XMLObj(object obj, Type type, string filename)
        {
            using (StreamWriter writer = new StreamWriter(filename))
                new XmlSerializer(type).Serialize(writer, obj);
        }

        /// <summary>
        /// 写入Logs文件夹下的日志
        /// </summary>
        public static void Log(string text)
        {
            File.AppendAllText(CSF.Get(CSFolder.Logs) + "BRASAREL.log", DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        }
    }
}
