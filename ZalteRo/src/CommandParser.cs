using System;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;

namespace ZalteRo
{
    /// <summary>
    /// Reads commands such as "move x=1.5 name=a" by wrapping them as an XML element and reading
    /// its attributes.
    /// </summary>
    public static class CommandParser
    {
        /// <summary>
        /// Given a sting of form:
        /// >>"attribute attribute=number attribute=word attribute="number word""
        /// 
        /// it will return a valid XML object.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static XmlNode Parse(string command)
        {
            // Null or empty input gives null, so callers must check before reading values.
            if (command == null || command == string.Empty)
                return null;

            // The command becomes a self-closing element, so the first word is the element name;
            // unquoted attribute values are quoted first, as XML needs, and an = inside quotes is
            // left as it is.
            command = "<" + Regex.Replace(command, "=([^\"\\s]+)(?=([^\"]*\"[^\"]*\")*[^\"]*$)", "=\"$1\"") + "/>";

            XmlDocument doc = new XmlDocument();
            // Removing the resolver stops the document from loading external resources during
            // parsing.
            doc.XmlResolver = null;
            doc.LoadXml(command);

            return doc.FirstChild;
        }

        private static bool FindAttribute(XmlNode node, string name)
        {
            // A missing attribute is found here instead of by catching an exception.
            for (int i = 0; i < node.Attributes.Count; i++)
            {
                if (node.Attributes[i].Name == name)
                    return true;
            }
            return false;
        }

        public static string GetValue(XmlNode command, string attrib)
        {
            if(!FindAttribute(command,attrib))
                return "";

            try
            {
                return command.Attributes[attrib].Value;
            }
            catch (Exception e)
            {
                // On failure this returns an error text instead of throwing, so callers cannot
                // tell it apart from a real value.
                return "Error with event" + command.OuterXml + " attribute: " + attrib;
            }
        }

        public static float GetFloat(XmlNode command, string attrib)
        {
            if (!FindAttribute(command, attrib))
                return 0f;

            float res = 0f;

            try
            {
                // This is a workaround to prevent the command parser to get confused
                // by parsing float values with regard to the wrong Culture Info (e.g. treat points as decimal seperators )
                res = float.Parse(command.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
                return res;
            } catch (Exception e)
            {
                // Unparseable input gives 0, the same as a missing attribute.
                return 0f;
            }
        }

        public static float GetFloat(XmlNode command, string attrib, float defaultValue)
        {
            if (!FindAttribute(command, attrib))
                return defaultValue;

            float res = defaultValue;

            try
            {
                // This is a workaround to prevent the command parser to get confused
                // by parsing float values with regard to the wrong Culture Info (e.g. treat points as decimal seperators )
                res = float.Parse(command.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
                return res;
            }
            catch (Exception e)
            {
                // Both a missing attribute and unparseable input return the default.
                return defaultValue;
            }
        }

        public static int GetInt(XmlNode command, string attrib)
        {
            if (!FindAttribute(command, attrib))
                return 0;

            try
            {
                return int.Parse(command.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
            }
            catch (Exception e)
            {
                return 0;
            }
        }

        public static int GetInt(XmlNode command, string attrib, int defaultValue)
        {
            if (!FindAttribute(command, attrib))
                return defaultValue;

            int res = defaultValue;

            try
            {
                res = int.Parse(command.Attributes[attrib].Value, CultureInfo.InvariantCulture.NumberFormat);
                return res;
            }
            catch (Exception e)
            {
                return defaultValue;
            }
        }

        public static bool GetBool(XmlNode command, string attrib)
        {
            if (!FindAttribute(command, attrib))
                return false;

            try
            {
                string s = command.Attributes[attrib].Value.ToLower();
                // Only "true", "y" and "t" count, in any case; anything else, such as "1" or
                // "yes", is false.
                if (s == "true" || s == "y" || s == "t")
                    return true;
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
