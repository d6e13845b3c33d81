/*
 * Converts Apple property lists between Claunia.PropertyList's node tree and plain .NET values.
 * readPlist parses bytes or a file, and ToValue maps dictionaries to Dictionary<string, object>,
 * arrays to List<object>, numbers to bool, long or double, and strings, dates and data to string,
 * DateTime and byte[]. writeXml walks such values with WriteValue into XML plist text, indented
 * only when InsertLineBreaks is set. Any value WriteValue does not match, such as int or long, is
 * written as an integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Claunia.PropertyList;

namespace DeviceConnector
{
    /// <summary>
    /// Reads Apple property lists (XML or binary) into .NET values and writes them back as XML
    /// </summary>
    public static class PListReadWrite
    {
        /// <summary>
        /// Whether the written XML breaks and indents its lines
        /// </summary>
        public static bool InsertLineBreaks { get; set; }

        public static object readPlist(byte[] data)
        {
            // The library detects the format from the bytes; the converted root node is returned.
            return ToValue(PropertyListParser.Parse(data));
        }

        public static object readPlist(string path)
        {
            // The whole file is read into memory before parsing.
            return readPlist(File.ReadAllBytes(path));
        }

        public static string writeXml(object value)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // With InsertLineBreaks false, no newlines or indentation are added between elements.
            settings.Indent = InsertLineBreaks;
            settings.IndentChars = "\t";
            // UTF-8 without a byte order mark, so the string decoded below does not start with a
            // stray U+FEFF character.
            settings.Encoding = new UTF8Encoding(false);
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartDocument();
                    // The doctype and the version attribute form Apple's standard XML plist
                    // header.
                    writer.WriteDocType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
                    writer.WriteStartElement("plist");
                    writer.WriteAttributeString("version", "1.0");
                    WriteValue(writer, value);
                    writer.WriteEndElement();
                }
                // The writer is disposed, and so flushed, when the inner using ends; ToArray must
                // come after that, as it does here.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static void writeXml(object value, string path)
        {
            // File.WriteAllText writes UTF-8 without a byte order mark, matching the string's own
            // encoding declaration.
            File.WriteAllText(path, writeXml(value));
        }

        /// <summary>
        /// Recurses depth first, building a new Dictionary or List for each container, so the
        /// result shares no objects with the parsed tree.
        /// </summary>
        private static object ToValue(NSObject node)
        {
            if (node is NSDictionary)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                foreach (KeyValuePair<string, NSObject> item in (NSDictionary)node)
                {
                    dict[item.Key] = ToValue(item.Value);
                }
                return dict;
            }
            if (node is NSArray)
            {
                List<object> list = new List<object>();
                foreach (NSObject item in (NSArray)node)
                {
                    list.Add(ToValue(item));
                }
                return list;
            }
            if (node is NSNumber)
            {
                NSNumber number = (NSNumber)node;
                // Boolean is tested first because plist booleans are also NSNumber nodes; then
                // integers become long and the rest double, for example <integer>5</integer> gives
                // 5L and <real>5.0</real> gives 5.0.
                if (number.isBoolean())
                {
                    return number.ToBool();
                }
                if (number.isInteger())
                {
                    return number.ToLong();
                }
                return number.ToDouble();
            }
            if (node is NSString)
            {
                return ((NSString)node).Content;
            }
            if (node is NSDate)
            {
                return ((NSDate)node).Date;
            }
            if (node is NSData)
            {
                return ((NSData)node).Bytes;
            }
            // Any other node type falls back to the library's own ToObject conversion.
            return node.ToObject();
        }

        /// <summary>
        /// The order of the type tests matters: bool is matched before the integer fallback,
        /// otherwise true would be written as &lt;integer&gt;True&lt;/integer&gt;.
        /// </summary>
        private static void WriteValue(XmlWriter writer, object value)
        {
            if (value is Dictionary<string, object>)
            {
                writer.WriteStartElement("dict");
                foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)value)
                {
                    writer.WriteElementString("key", item.Key);
                    WriteValue(writer, item.Value);
                }
                // WriteFullEndElement keeps an empty container as <dict></dict> rather than the
                // self-closing form.
                writer.WriteFullEndElement();
                return;
            }
            if (value is List<object>)
            {
                writer.WriteStartElement("array");
                foreach (object item in (List<object>)value)
                {
                    WriteValue(writer, item);
                }
                writer.WriteFullEndElement();
                return;
            }
            if (value is bool)
            {
                // Booleans are written as empty elements, <true/> or <false/>.
                writer.WriteStartElement((bool)value ? "true" : "false");
                writer.WriteEndElement();
                return;
            }
            if (value is string)
            {
                writer.WriteStartElement("string");
                writer.WriteString((string)value);
                writer.WriteFullEndElement();
                return;
            }
            if (value is double || value is float)
            {
                // The "R" format round-trips the double, and the invariant culture keeps '.' as
                // the separator, so 0.1 is written as 0.1 and never as 0,1.
                writer.WriteElementString("real", Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (value is DateTime)
            {
                // The time is converted to UTC and written with a literal Z; fractional seconds
                // are dropped.
                writer.WriteElementString("date", ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                return;
            }
            if (value is byte[])
            {
                writer.WriteElementString("data", Convert.ToBase64String((byte[])value));
                return;
            }
            // Everything unmatched lands here as <integer> with its invariant text; a null value
            // gives an empty string, so it is written as an empty integer element.
            writer.WriteElementString("integer", Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
