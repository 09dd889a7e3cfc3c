/*
 * Builds a DetectionDataHolder from configuration XML. It walks the macOS platform nodes, turns
 * each entry's process nodes into name and path matches, and keeps only entries that end up with
 * at least one match.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace BelvoVik.Tac.ClientServices.Mac.Core.UserAgent
{
    internal partial class DetectionDataHolder
    {
        /// <summary>
        /// Filled only by ParseFromXml, in document order.
        /// </summary>
        public readonly List<DetectionEntry> Detection = new List<DetectionEntry>();

        public static DetectionDataHolder ParseFromXml(string xml)
        {
            // Verbose tracing writes the whole input XML.
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLineWithCallerInfo("Enter. Xml: \"" + xml + "\".",
                    System.Diagnostics.TraceLevel.Verbose, "ParseFromXml");
            }

            // Null or empty input gives null rather than an empty holder. Malformed XML makes
            // LoadXml throw an XmlException to the caller.
            if (String.IsNullOrEmpty(xml))
            {
                return null;
            }

            DetectionDataHolder holder = new DetectionDataHolder();

            // Load XML document.
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(xml);
            
            // Find platform
            foreach (XmlNode node in xmldoc.SelectNodes("tacClientServices/detection/platform"))
            {
                // The path is relative to the document, so the root element must be
                // tacClientServices. A platform without a name attribute yields null and is
                // skipped. Every platform named macOS, in any letter case, contributes entries.
                if (!System.StringComparer.OrdinalIgnoreCase.Equals(node.Attributes["name"]?.Value, "macOS"))
                {
                    continue;
                }

                foreach (XmlNode entryNode in node.SelectNodes("entry"))
                {
                    // Entries without a non-empty name element are dropped whole.
                    string entryName = entryNode.SelectSingleNode("name")?.InnerText;
                    if (String.IsNullOrEmpty(entryName))
                    {
                        continue;
                    }

                    List<BaseMatch> processMatches = new List<BaseMatch>();
                    List<BaseMatch> rootProcessMatches = new List<BaseMatch>();

                    // Only the exact text "1" marks an antivirus entry; "true" or " 1" do not.
                    bool isAntivirus = entryNode.SelectSingleNode("antivirus")?.InnerText == "1";

                    foreach (XmlNode processNode in entryNode.SelectNodes("match/process"))
                    {
                        // Read category name
                        string categoryName = processNode.SelectSingleNode("category")?.InnerText;
                        // A process node without a category is skipped, along with its name and
                        // path.
                        if (String.IsNullOrEmpty(categoryName))
                        {
                            continue;
                        }

                        // root must equal "true" ignoring case; it affects only which list path
                        // matches go to.
                        bool isRoot = System.StringComparer.OrdinalIgnoreCase.Equals(processNode.Attributes["root"]?.Value, "true");

                        MatchCategory category;
                        // Enum.TryParse also accepts numeric text, so "2" yields Presence.
                        // Unparsable names are traced and skipped.
                        if (!Enum.TryParse(categoryName, true, out category))
                        {
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLineWithCallerInfo("Invalid category: \"" + categoryName + "\".",
                                    System.Diagnostics.TraceLevel.Verbose, "ParseFromXml");
                            }

                            continue;
                        }

                        // Read name data
                        string data = processNode.SelectSingleNode("name")?.InnerText;
                        // Name matches always go to the non-root list, even on a root process
                        // node. A single node can add both a name match and a path match.
                        if (!String.IsNullOrEmpty(data))
                        {
                            NameMatch match = new NameMatch(data, category);
                            processMatches.Add(match);
                        }

                        // Read path data
                        data = processNode.SelectSingleNode("path")?.InnerText;
                        if (!String.IsNullOrEmpty(data))
                        {
                            PathMatch match = new PathMatch(data, category);
                            if (isRoot)
                            {
                                rootProcessMatches.Add(match);
                            }
                            else
                            {
                                processMatches.Add(match);
                            }
                        }
                    }

                    // Entries whose process nodes all failed the checks above are not added.
                    if (processMatches.Count > 0 || rootProcessMatches.Count > 0)
                    {
                        DetectionEntry entry = new DetectionEntry();
                        entry.IsAntivirus = isAntivirus;
                        entry.Name = entryName;
                        entry.ProcessMatch.AddRange(processMatches);
                        entry.RootProcessMatch.AddRange(rootProcessMatches);

                        holder.Detection.Add(entry);
                    }
                }
                    
            }

            return holder;
        }
    }
}
