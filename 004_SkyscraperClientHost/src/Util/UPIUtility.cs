/*
 * Reads product line, release, master and build strings from a UPI configuration XML file beside
 * the executing assembly. Each key is an element whose value attribute names it, and the key's
 * value sits in the value attribute of the next sibling element. Build is the exception: it is
 * taken from the file version of a referenced binary. GetUPIConfig does not let exceptions escape:
 * on failure it logs the message and returns what it has read so far, with unread fields left
 * empty and the product line defaulting to REVIT.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Xml.Linq;
using System.Linq;

namespace SkyscraperClientHost.Util
{
    public class UPIUtilitySCH
    {
        public static VersionConfig GetUPIConfig()
        {
            string productLine = "REVIT"; // use as analytic "product" string
            string release = "";
            string master = "";
            string build = "";
            string filePath;
            string revitAssemblyPath;

            try
            {
                revitAssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                filePath = Path.Combine(revitAssemblyPath, "UPI", "upiconfig.xml");

                SimpleLog.Message("SkyscraperClientHost", "UpiConfig: " + filePath);

                string xmlString;
                xmlString = File.ReadAllText(filePath);

                XDocument doc = XDocument.Parse(xmlString);
                // Descendants matches upi_element at any depth, so where it is nested in the file
                // does not matter.
                var upiElements = doc.Descendants("upi_element");

                foreach (XElement upiElement in upiElements)
                {
                    var children = upiElement.Elements();

                    foreach (XElement child in children)
                    {
                        // Prevents error from iterating through all elements with a "value" attribute
                        if (child.Attributes("value").Count() != 0)
                        {
                            var attributeValue = child.Attribute("value").Value;

                            // Matching is case-sensitive; other key names are skipped, and a key
                            // that appears again overwrites the earlier value.
                            switch (attributeValue)
                            {
                                case "productline":
                                    productLine = GetNextAttributeString(child);
                                    break;
                                case "release":
                                    release = GetNextAttributeString(child);
                                    break;
                                case "master":
                                    master = GetNextAttributeString(child);
                                    break;
                                case "build":
                                    // Build is the file version of the file named by a
                                    // FileAttributeReader element under the next element. If several
                                    // match, the last one wins.
                                    var descendants = child.ElementsAfterSelf().First().Descendants();
                                    foreach (XElement x in descendants)
                                    {
                                        if ((string)x.Attribute("name") == "FileAttributeReader")
                                        {
                                            var path = x.Attribute("path").Value;
                                            // The referenced path is taken relative to the UPI
                                            // folder.
                                            var filepath = revitAssemblyPath + @"\UPI\" + path;
                                            if (!File.Exists(filepath))
                                            {
                                                SimpleLog.Message("SkyscraperClientHost", "UpiConfig: " + filepath + " not found, trying parent directory");
                                                // Dropping the first three characters turns a path
                                                // such as ..\x.dll into x.dll, resolved in the
                                                // assembly directory itself.
                                                filepath = revitAssemblyPath + @"\" + path.Remove(0, 3);
                                            }
                                            build = FileVersionInfo.GetVersionInfo(@filepath).FileVersion;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A missing file, malformed XML, or a missing element or attribute all end up
                // here.
                SimpleLog.Message("SkyscraperClientHost", "UpiConfig: " + e.Message);
            }
            return new VersionConfig { Product = productLine, Release = release, Master = master, Build = build };
        }

        static private string GetNextAttributeString(XElement element)
        {
            // Yields an empty string when there is no following node or that node lacks a value
            // attribute.
            if (element.NextNode != null && ((XElement)element.NextNode).Attribute("value") != null)
            {
                return ((XElement)element.NextNode).Attribute("value").Value;
            }
            return "";
        }
    }

    /// <summary>
    /// Plain holder for the four strings that GetUPIConfig gathers.
    /// </summary>
    public class VersionConfig
    {
        public string Product { get; set; }
        public string Release { get; set; }
        public string Master { get; set; }
        public string Build { get; set; }
    }
}
