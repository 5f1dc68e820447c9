/*
 * Builds the tests' XML documents in code and reads back what processing writes into them. Every
 * element is created through E in the namespace Ns. Settings blocks, items, species groups, stem
 * defaults and result requests nest into a settings document. Object definitions and stems nest
 * into a production report that has two species groups (keys 1 and 2) and one product. Run turns
 * both documents into text, passes them to HPRProcessor.ProcessText and parses the returned text.
 * The reader methods then find each stem's results under its Extension element and the exported
 * settings under its ObjectDefinition. Builders pass their params arrays straight on as content,
 * so argument order is element order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRINEZA.Tests
{
    /// <summary>
    /// Builds the tests' own small settings documents and production reports, and reads the
    /// results that the processor writes into a report.
    /// </summary>
    static class Documents
    {
        /// <summary>
        /// The readers look names up with this namespace, so elements in any other namespace are
        /// invisible to Stems, Info, Biomass and ExportedSettings.
        /// </summary>
        public static readonly XNamespace Ns = "urn:skogforsk:stanford2010";

        /// <summary>
        /// LINQ to XML flattens nested sequences in the content and skips nulls, which lets the
        /// builders pass optional and params content straight through without checks.
        /// </summary>
        public static XElement E(string name, params object[] content)
        {
            return new XElement(Ns + name, content);
        }

        #region - Settings documents
        /// <summary>
        /// The blocks become children of the root in the order given, and every document gets
        /// schemaVersion 1.0.
        /// </summary>
        public static XDocument Settings(params XElement[] blocks)
        {
            return new XDocument(new XElement(Ns + "BRINEZASettingsDocument", new XAttribute("schemaVersion", "1.0"), blocks));
        }

        /// <summary>
        /// A BRINEZASettings block; content follows DefaultCoordinate in schema order.
        /// </summary>
        public static XElement Block(string id, params object[] content)
        {
            // Every block gets the same default coordinate of latitude 63 and longitude 16, and a
            // description built from its id, e.g. id "Main" gives "Settings Main".
            return E("BRINEZASettings", E("BRINEZASettingsID", id), E("Description", "Settings " + id),
                E("DefaultCoordinate", E("Latitude", 63), E("Longitude", 16)), content);
        }

        public static XElement Functions(string function)
        {
            // The same function name goes to both the stem residual and the stump, so a test that
            // needs two different stem functions builds its own BioMassFunctions element, as the
            // FromDiameter test in RuleTests does.
            return E("BioMassFunctions", E("BMFStemResidual", E("Function", function)), E("BMFStump", E("Function", function)));
        }

        /// <summary>
        /// A species group linked to the stem defaults "D"; extra goes between the functions and
        /// StemDefaultsID.
        /// </summary>
        public static XElement SpeciesGroup(string info, XElement functions, params object[] extra)
        {
            return E("BRINEZASpeciesGroup", E("SpeciesGroupInfo", info), functions, extra, E("StemDefaultsID", "D"));
        }

        /// <summary>
        /// A settings item for pine and spruce with Marklund 1 functions and the given site index.
        /// </summary>
        public static XElement Item(string siteIndexKind, string siteIndex, params object[] pineExtra)
        {
            // The site index element is named by siteIndexKind, e.g. Item("Fixed", "T26") gives
            // SiteIndex/Fixed with the text T26, while Item("EstimationDefault", "T10") gives
            // SiteIndex/EstimationDefault with T10. pineExtra goes only into the pine group.
            return E("BRINEZASettingsItem", E("SiteIndex", E(siteIndexKind, siteIndex)),
                SpeciesGroup("Pine", Functions("Marklund1-Tall"), pineExtra), SpeciesGroup("Spruce", Functions("Marklund1-Gran")));
        }

        public static XElement StemDefaults(string optimization)
        {
            // Gives two DBH classes, with lower limits 50 and 200, under the id D that
            // SpeciesGroup links to. Only the class from 200 carries a Taper of 30, which the
            // felled-stem test uses to correct a reference diameter.
            return E("StemDefaultValues", E("StemDefaultsID", "D"), E("Optimization", optimization),
                DBHClass(50, 1400, 900, 70, 0.08, 0.07), DBHClass(200, 2100, 1600, 80, 0.45, 0.4, E("Taper", 30)));
        }

        /// <summary>
        /// The arguments follow the element order of DBHClassDefaults, and SampleCount always
        /// starts at 0. taper is params, so a class built without it has no Taper element.
        /// </summary>
        static XElement DBHClass(int lowerLimit, int height, int heightLastCut, int diameterLastCut, double volumeOB, double volumeUB, params object[] taper)
        {
            return E("DBHClassDefaults", E("DBHClassLowerLimit", lowerLimit), E("SampleCount", 0), E("TreeHeight", height),
                E("HeightLastCut", heightLastCut), E("DiameterLastCut", diameterLastCut), E("VolumeOBLastCut", volumeOB),
                E("VolumeUBLastCut", volumeUB), taper);
        }

        public static XElement StemBiomass(string title, string subset, string quantity, bool wholeTop = true)
        {
            // wholeTop sets TopAbove50 and StemResidueBelow50 together. Needles and branches are
            // always included, and products never are.
            return E("StemBiomass", E("ResultTitle", title), E("StemSubset", subset),
                E("StemComponent", E("Needles", true), E("Branches", true), E("TopAbove50", wholeTop), E("StemResidueBelow50", wholeTop), E("IncludedProducts", false)),
                E("StemQuantity", quantity));
        }

        public static XElement StumpBiomass(string title, string quantity)
        {
            // Both the stump core and the roots are always included.
            return E("StumpBiomass", E("ResultTitle", title), E("StumpComponent", E("StumpCore", true), E("Roots", true)), E("StumpQuantity", quantity));
        }

        /// <summary>
        /// StemInfo titles; a title written "Title:Quantity" gets that Quantity attribute.
        /// </summary>
        public static XElement StemInfo(params string[] titles)
        {
            // For example, "EstimatedTop:Solid volume on bark" gives an EstimatedTop element with
            // Quantity "Solid volume on bark", while a title without a colon gives an empty
            // element.
            return E("StemInfo", titles.Select(t => t.Contains(':') ? E(t.Split(':')[0], new XAttribute("Quantity", t.Split(':')[1])) : E(t)));
        }

        public static XElement StandardResults()
        {
            // Requests one dry-weight result titled Residues over harvested stems, plus four
            // StemInfo values that the readers fetch by these same titles.
            return E("ResultRequest", StemBiomass("Residues", "Harvested", "Dry weight"), StemInfo("TreeHeight", "DominantHeight", "DBHCorrected", "StemJoined"));
        }

        public static XDocument StandardSettings(string optimization = "Auto")
        {
            // Builds one block, Main, with the fixed site index T26 and stem defaults whose
            // optimization mode is the argument.
            return Settings(Block("Main", Item("Fixed", "T26"), StemDefaults(optimization), StandardResults()));
        }
        #endregion

        #region - Production reports
        public static XDocument Report(params object[] machineContent)
        {
            // The machine content goes after the definitions. Species group key 1 is named Pine
            // and key 2 Spruce, the same names as Item's species groups, and product key 1 is the
            // only product that Log refers to.
            return new XDocument(new XElement(Ns + "HarvestedProduction", new XAttribute("version", "3.3"),
                E("Machine", E("MachineKey", 1),
                    E("SpeciesGroupDefinition", E("SpeciesGroupKey", 1), E("SpeciesGroupInfo", "Pine"), E("DBHHeight", 130)),
                    E("SpeciesGroupDefinition", E("SpeciesGroupKey", 2), E("SpeciesGroupInfo", "Spruce"), E("DBHHeight", 130)),
                    E("ProductDefinition", E("ProductKey", 1), E("ProductInfo", "Pulpwood")),
                    machineContent)));
        }

        public static XElement ObjectDefinition(int key, params object[] extension)
        {
            // The extension goes before ObjectKey, e.g. an Extension element that carries
            // UseBRINEZASettingsID.
            return E("ObjectDefinition", extension, E("ObjectKey", key));
        }

        public static XElement Stem(int key, int speciesGroup, string category, XElement coordinates, XElement body, int objectKey = 1, params object[] extra)
        {
            // A null coordinates argument writes no StemCoordinates element, and StemNumber
            // repeats the key. Because objectKey comes before the params extra, a caller that
            // passes extra must also pass objectKey.
            return E("Stem", E("StemKey", key), E("ObjectKey", objectKey), E("StemNumber", key), E("SpeciesGroupKey", speciesGroup),
                extra, E("ProcessingCategory", category), coordinates, body);
        }

        public static XElement At(double latitude, double longitude)
        {
            return E("StemCoordinates", E("Latitude", latitude), E("Longitude", longitude));
        }

        /// <summary>
        /// A single-tree-processed stem body: DBH, then a log for each (length, top diameter) pair.
        /// </summary>
        public static XElement Processed(int dbh, params int[] logs)
        {
            // The values are read as logs.Length / 2 pairs, so an odd trailing value is dropped.
            // For example, (280, 490, 220, 430, 150) gives DBH 280 and two logs: length 490 with
            // top 220, and length 430 with top 150.
            return E("SingleTreeProcessedStem", E("DBH", dbh), Enumerable.Range(0, logs.Length / 2).Select(i => Log(logs[2 * i], logs[2 * i + 1])));
        }

        static XElement Log(int length, int top)
        {
            // The volume is 8e-9 × length × top², rounded to four places. For example, length 490
            // and top 220 give 8e-9 × 490 × 48400 = 0.189728, written as 0.1897.
            return E("Log", E("ProductKey", 1),
                E("LogVolume", new XAttribute("logVolumeCategory", "m3sob"), Math.Round(8e-9 * length * top * top, 4)),
                E("LogMeasurement", E("LogDiameter", new XAttribute("logDiameterCategory", "Top ob"), top), E("LogLength", length)));
        }

        public static XElement Pine(int key, XElement coordinates = null, int objectKey = 1)
        {
            // Builds a pine with DBH 280 and two logs. With the default null coordinates the stem
            // has no position.
            return Stem(key, 1, "SingleTreeProcessing", coordinates, Processed(280, 490, 220, 430, 150), objectKey);
        }

        public static XElement Spruce(int key, XElement coordinates = null, int objectKey = 1)
        {
            // Builds a spruce with DBH 310 and three logs.
            return Stem(key, 2, "SingleTreeProcessing", coordinates, Processed(310, 500, 240, 460, 170, 350, 110), objectKey);
        }

        public static XDocument StandardReport()
        {
            // Puts three stems in object 1, alternating pine, spruce and pine, a few
            // ten-thousandths of a degree apart.
            return Report(ObjectDefinition(1), Pine(1, At(63.5001, 17.5001)), Spruce(2, At(63.5003, 17.5004)), Pine(3, At(63.5005, 17.5002)));
        }
        #endregion

        #region - Reading results
        public static XDocument Run(XDocument settings, XDocument report)
        {
            // Each call uses a new processor, so no settings carry over between runs. Only text
            // goes in, so the documents passed in are never changed.
            return XDocument.Parse(new HPRProcessor().ProcessText(settings.ToString(), report.ToString()));
        }

        public static List<XElement> Stems(XDocument report)
        {
            // Stems come in document order, so index i is the i-th stem as it was built.
            return report.Descendants(Ns + "Stem").ToList();
        }

        public static XElement BRINEZAResults(XElement stem)
        {
            // The null-conditional access yields null instead of throwing when a stem has no
            // Extension or no results; tests use that null to detect a stem without results.
            return stem.Element(Ns + "Extension")?.Element(Ns + "BRINEZAResults");
        }

        public static string Info(XElement stem, string title)
        {
            // Returns the element's text, or null if any level is missing.
            return BRINEZAResults(stem)?.Element(Ns + "StemInfo")?.Element(Ns + title)?.Value;
        }

        public static XElement Biomass(XElement stem, string title)
        {
            // Matches on the Title attribute, which tests compare with the ResultTitle they
            // requested, and takes the first match.
            return BRINEZAResults(stem)?.Elements(Ns + "Biomass").FirstOrDefault(b => (string)b.Attribute("Title") == title);
        }

        /// <summary>
        /// The settings block that CopySettings exported into an ObjectDefinition.
        /// </summary>
        public static XElement ExportedSettings(XDocument report, int objectKey = 1)
        {
            // Single throws unless exactly one ObjectDefinition has the key, and the chained
            // Element calls throw if any level is missing, so a missing export fails the test.
            return report.Descendants(Ns + "ObjectDefinition").Single(o => (int)o.Element(Ns + "ObjectKey") == objectKey)
                .Element(Ns + "Extension").Element(Ns + "BRINEZA").Element(Ns + "BRINEZASettings");
        }
        #endregion
    }
}
