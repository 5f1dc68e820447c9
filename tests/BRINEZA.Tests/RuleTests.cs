/*
 * Checks the processing rules one by one: which settings block and item a stem gets, and how the
 * site index is fixed or estimated. It also covers when two stem pieces are joined and how stems
 * without single-tree processing take values from their DBH class. The last rules are how biomass
 * results are chosen and labelled, and what CopySettings exports. Every test builds its own
 * documents through Documents, runs them with Run and reads results back by title. Expected values
 * therefore come either from settings fixed in the test or from other results of the same run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static BRINEZA.Tests.Documents;

namespace BRINEZA.Tests
{
    /// <summary>
    /// The rules the processing rests on, each run through HPRProcessor on the tests' own documents.
    /// </summary>
    public class RuleTests
    {
        const string STP = "SingleTreeProcessing";

        static XElement TallPine(int key, XElement coordinates)
        {
            // Builds a pine with DBH 300 and three logs. The estimation tests need its site index
            // to differ from ShortPine's.
            return Stem(key, 1, STP, coordinates, Processed(300, 500, 240, 460, 170, 400, 110));
        }

        static XElement ShortPine(int key, XElement coordinates)
        {
            // Builds a pine with DBH 200 and two logs.
            return Stem(key, 1, STP, coordinates, Processed(200, 400, 150, 300, 90));
        }

        /// <summary>
        /// The site index the estimation gives a stand of stems as high as this one: its height
        /// rounded to whole cm, then to whole metres.
        /// </summary>
        static string EstimatedSiteIndex(XElement stem)
        {
            // For example, a TreeHeight of 2349.6 rounds to 2350 and divides to 23.5, which
            // Math.Round takes to the even 24, giving T24.
            return "T" + (int)Math.Round(Math.Round(double.Parse(Info(stem, "TreeHeight"))) / 100);
        }

        static XDocument EstimatingSettings()
        {
            // Has no stem defaults, and the site index is given only as the estimation default
            // T10, which stems keep when no estimate is made.
            return Settings(Block("Main", Item("EstimationDefault", "T10"), StandardResults()));
        }

        #region - Settings choice
        [Fact]
        public void UseBRINEZASettingsIDPicksThatSettingsBlock()
        {
            // The two blocks differ only in their id. Object 1 names B in its extension, and
            // object 2 names none.
            XDocument settings = Settings(Block("A", Item("Fixed", "T26"), StandardResults()), Block("B", Item("Fixed", "T26"), StandardResults()));
            XElement useB = E("Extension", E("BRINEZA", E("UseBRINEZASettingsID", "B")));

            XDocument processed = Run(settings, Report(ObjectDefinition(1, useB), ObjectDefinition(2), Pine(1), Pine(2, null, 2)));

            Assert.Equal("B", (string)ExportedSettings(processed, 1).Element(Ns + "BRINEZASettingsID"));
            // Object 2, which makes no choice, gets A, the block listed first.
            Assert.Equal("A", (string)ExportedSettings(processed, 2).Element(Ns + "BRINEZASettingsID"));
        }

        /// <summary>
        /// Builds two corner points, north-west first and then south-east, each as latitude and
        /// longitude.
        /// </summary>
        static XElement Restriction(double north, double west, double south, double east)
        {
            return E("GeographicalRestriction", E("RestrictionPoint", E("Latitude", north), E("Longitude", west)),
                E("RestrictionPoint", E("Latitude", south), E("Longitude", east)));
        }

        [Theory]
        [InlineData(9, "0.4")]
        [InlineData(10, "0.5")]
        public void AGeographicalItemIsChosenOnlyForTenOrMoreStemsWhoseMeanLiesInsideAndTheSmallestWins(int stems, string chosenFraction)
        {
            // Defines three items: one without a restriction at 0.4, a small area of 63–64 by
            // 17–18 at 0.5, and a larger area of 62–66 by 16.5–20 around it at 0.6. Every stem
            // sits at 63.5, 17.5, inside both areas.
            XDocument settings = Settings(Block("Main",
                E("BRINEZASettingsItem", E("ChipSolidVolumeFraction", 0.4), SpeciesGroup("Pine", Functions("Marklund1-Tall"))),
                E("BRINEZASettingsItem", Restriction(64, 17, 63, 18), E("ChipSolidVolumeFraction", 0.5), SpeciesGroup("Pine", Functions("Marklund1-Tall"))),
                E("BRINEZASettingsItem", Restriction(66, 16.5, 62, 20), E("ChipSolidVolumeFraction", 0.6), SpeciesGroup("Pine", Functions("Marklund1-Tall"))),
                StandardResults()));

            // With 9 stems the unrestricted item's 0.4 is exported. With 10 stems the smaller of
            // the two containing areas wins, giving 0.5.
            XDocument processed = Run(settings, Report(ObjectDefinition(1), Enumerable.Range(1, stems).Select(k => Pine(k, At(63.5, 17.5)))));

            // The fraction is read from the first BRINEZASettingsItem of the export.
            Assert.Equal(chosenFraction, (string)ExportedSettings(processed).Element(Ns + "BRINEZASettingsItem").Element(Ns + "ChipSolidVolumeFraction"));
        }
        #endregion

        #region - Site index
        [Fact]
        public void AFixedSiteIndexIsGivenToEveryStem()
        {
            XDocument processed = Run(StandardSettings(), StandardReport());

            // With the fixed site index T26, every stem reports T26 as its DominantHeight,
            // whatever its height.
            Assert.All(Stems(processed), stem => Assert.Equal("T26", Info(stem, "DominantHeight")));
        }

        [Fact]
        public void WithoutCoordinatesTheSiteIndexIsEstimatedInBlocksOf100StemsForEachObjectApart()
        {
            // Object 2's five pines share the second block with object 1 and are too few to estimate.
            XDocument report = Report(ObjectDefinition(1), ObjectDefinition(2),
                Enumerable.Range(1, 200).Select(k => k <= 100 ? TallPine(k, null) : ShortPine(k, null)), Enumerable.Range(201, 5).Select(k => Pine(k, null, 2)));

            // Stems 1–100 are tall, stems 101–200 are short, and stems 201–205 belong to object 2,
            // so each block of 100 in document order holds a single height.
            List<XElement> stems = Stems(Run(EstimatingSettings(), report));

            // The two blocks must get different estimates; otherwise the next assertions could not
            // show that each block is estimated on its own.
            Assert.NotEqual(EstimatedSiteIndex(stems[0]), EstimatedSiteIndex(stems[199]));
            Assert.All(stems.Take(100), stem => Assert.Equal(EstimatedSiteIndex(stems[0]), Info(stem, "DominantHeight")));
            Assert.All(stems.Skip(100).Take(100), stem => Assert.Equal(EstimatedSiteIndex(stems[199]), Info(stem, "DominantHeight")));
            Assert.All(stems.Skip(200), stem => Assert.Equal("T10", Info(stem, "DominantHeight")));
        }

        [Fact]
        public void ThirtyHeightsOrFewerKeepTheEstimationDefault()
        {
            // Thirty stems, all tall, still give no estimate, so every stem keeps T10.
            XDocument report = Report(ObjectDefinition(1), Enumerable.Range(1, 30).Select(k => TallPine(k, null)));

            Assert.All(Stems(Run(EstimatingSettings(), report)), stem => Assert.Equal("T10", Info(stem, "DominantHeight")));
        }

        [Fact]
        public void WithCoordinatesTheSiteIndexIsEstimatedPerArea()
        {
            // A 20 × 20 grid, tall pines in the northern half and short ones in the southern half,
            // listed column by column so that every block of 100 in document order mixes both.
            var stems = new List<XElement>();
            for (int column = 0; column < 20; column++)
                for (int row = 0; row < 20; row++)
                {
                    // Each row step is 0.0003 degrees of latitude and each column step 0.0004 of
                    // longitude. Rows 10 to 19 form the northern half.
                    XElement at = At(63.5 + row * 0.0003, 17.5 + column * 0.0004);
                    stems.Add(row >= 10 ? TallPine(stems.Count + 1, at) : ShortPine(stems.Count + 1, at));
                }

            // Each stem's site index must match its own height, which estimating by blocks in
            // document order could not give here.
            List<XElement> processed = Stems(Run(EstimatingSettings(), Report(ObjectDefinition(1), stems)));

            Assert.All(processed, stem => Assert.Equal(EstimatedSiteIndex(stem), Info(stem, "DominantHeight")));
            // processed[0] is row 0 of the first column, in the south, and processed[19] is row 19
            // of that column, in the north.
            Assert.NotEqual(Info(processed[0], "DominantHeight"), Info(processed[19], "DominantHeight"));
        }
        #endregion

        #region - Stem joining
        [Theory]
        [InlineData(430, true)]
        [InlineData(2900, false)]
        public void TwoShortPiecesOfOneTreeAreJoined(int secondLength, bool joined)
        {
            // The second piece has DBH 170 and one log. With length 430 it is joined to stem 1;
            // with 2900 it is not.
            XDocument report = Report(ObjectDefinition(1),
                Stem(1, 1, STP, null, Processed(350, 500, 250, 400, 180)), Stem(2, 1, STP, null, Processed(170, secondLength, 120)));

            List<XElement> stems = Stems(Run(StandardSettings(), report));

            // A joined pair reports StemJoined true on the first piece, and the second piece gets
            // no results of its own.
            Assert.Equal(joined ? "true" : "false", Info(stems[0], "StemJoined"));
            Assert.Equal(joined, BRINEZAResults(stems[1]) == null);
        }
        #endregion

        #region - Estimation of stems that are not single-tree processed
        [Theory]
        [InlineData("Auto")]
        [InlineData("Always")]
        [InlineData("Never")]
        public void StemsNotSingleTreeProcessedGetTheirValuesFromTheirDBHClass(string optimization)
        {
            // Builds a multi-tree processed stem with DBH 260 and a single-tree felled stem with a
            // reference diameter of 270 at height 80. Both fall in the class from 200.
            XElement multi = Stem(4, 1, "MultiTreeProcessing", null, E("MultiTreeProcessedStem", E("StemBunchKey", 1), E("DBH", 260)));
            XElement felled = Stem(5, 1, "SingleTreeFelling", null,
                E("SingleTreeFelledStem", E("ReferenceDiameter", new XAttribute("referenceDiameterHeight", 80), 270)));

            // Only the three pines are single-tree processed, so they are the only stems with
            // measured logs.
            List<XElement> stems = Stems(Run(StandardSettings(optimization), Report(ObjectDefinition(1), Pine(1), Pine(2), Pine(3), multi, felled)));

            // Under Auto and Always the class from 200 learns the three measured pines' height;
            // under Never it keeps its default of 2100.
            string height = optimization == "Never" ? "2100" : Info(stems[0], "TreeHeight");
            Assert.Equal(height, Info(stems[3], "TreeHeight"));
            Assert.Equal(height, Info(stems[4], "TreeHeight"));
            // 270 at height 80 with the class taper of 30 % gives 270 - 0.3 × (130 - 80) = 255.
            Assert.Equal("255", Info(stems[4], "DBHCorrected"));
        }

        [Fact]
        public void AStemNotSingleTreeProcessedGetsTheClassOfItsOwnSpeciesGroupAfterAnotherGroupsStem()
        {
            // Spruce has no stem defaults, so a pine that took spruce's group would not be estimated.
            XDocument settings = Settings(Block("Main", E("BRINEZASettingsItem", SpeciesGroup("Pine", Functions("Marklund1-Tall")),
                E("BRINEZASpeciesGroup", E("SpeciesGroupInfo", "Spruce"), Functions("Marklund1-Gran"))), StemDefaults("Never"), StandardResults()));
            // Each multi-tree stem gets a bunch key equal to its stem key.
            Func<int, int, XElement> multi = (key, group) => Stem(key, group, "MultiTreeProcessing", null, E("MultiTreeProcessedStem", E("StemBunchKey", key), E("DBH", 260)));

            // The order matters: a pine, then a spruce multi-tree stem, then a pine multi-tree
            // stem, so the last stem follows a stem of another group.
            List<XElement> stems = Stems(Run(settings, Report(ObjectDefinition(1), Pine(1), multi(2, 2), multi(3, 1))));

            // 2100 is the class default in pine's stem defaults, which are set to Never.
            Assert.Equal("2100", Info(stems[2], "TreeHeight"));
        }
        #endregion

        #region - Results
        [Fact]
        public void FromDiameterPicksTheStemFunctionByDBH()
        {
            // The second stem function applies from DBH 250 and doubles its result through its
            // Factor of 2.
            XElement twoFunctions = E("BioMassFunctions", E("BMFStemResidual", E("Function", "Marklund1-Tall")),
                E("BMFStemResidual", E("Function", "Marklund1-Tall"), E("FromDiameter", 250), E("Factor", 2)));
            Func<XElement, XDocument> settings = functions => Settings(Block("Main",
                E("BRINEZASettingsItem", SpeciesGroup("Pine", functions)), E("ResultRequest", StemBiomass("Crown", "Harvested", "Dry weight", false))));
            // Stem 1 has DBH 220, under 250, and stem 2, a standard pine, has DBH 280, over it.
            // The Crown request leaves out TopAbove50 and StemResidueBelow50.
            XDocument report = Report(ObjectDefinition(1), Stem(1, 1, STP, null, Processed(220, 490, 180, 400, 120)), Pine(2));

            List<XElement> one = Stems(Run(settings(Functions("Marklund1-Tall")), report)), two = Stems(Run(settings(twoFunctions), report));

            // Stem 1 gets the same crown biomass with either setup, while stem 2's is doubled; the
            // doubled value is compared to two decimal places.
            Assert.Equal((double)Biomass(one[0], "Crown"), (double)Biomass(two[0], "Crown"));
            Assert.Equal(2 * (double)Biomass(one[1], "Crown"), (double)Biomass(two[1], "Crown"), 2);
        }

        [Fact]
        public void HaulableAppliesTheHarvestingPrognose()
        {
            // The harvesting prognose of 0.5 is given to the pine group only, and the first stem
            // of the standard report is a pine.
            XDocument settings = Settings(Block("Main", Item("Fixed", "T26", E("HarvestingPrognose", 0.5)),
                E("ResultRequest", StemBiomass("Harvested", "Harvested", "Dry weight"), StemBiomass("Haulable", "Haulable", "Dry weight"))));

            XElement stem = Stems(Run(settings, StandardReport()))[0];

            // Haulable must equal harvested times the prognose: with a prognose of 0.5, half the
            // harvested biomass.
            Assert.Equal(0.5 * (double)Biomass(stem, "Harvested"), (double)Biomass(stem, "Haulable"), 2);
        }

        [Fact]
        public void BioEnergyAdaptedSubsetsAreSkippedForStemsWithoutAdaption()
        {
            XDocument settings = Settings(Block("Main", Item("Fixed", "T26"),
                E("ResultRequest", StemInfo("TreeHeight"), StemBiomass("Adapted", "Harvested_BioEnergyAdapted", "Dry weight"))));
            // Only stem 2 carries BioEnergyAdaption, placed just before ProcessingCategory through
            // Stem's extra.
            XElement adapted = Stem(2, 1, STP, null, Processed(280, 490, 220, 430, 150), 1, E("BioEnergyAdaption", "Logging residues"));

            List<XElement> stems = Stems(Run(settings, Report(ObjectDefinition(1), Pine(1), adapted)));

            // Stem 1 lacks the adapted result but still gets its other results, here TreeHeight.
            Assert.Null(Biomass(stems[0], "Adapted"));
            Assert.NotNull(Info(stems[0], "TreeHeight"));
            Assert.NotNull(Biomass(stems[1], "Adapted"));
        }

        [Fact]
        public void ALogWithoutProductKeyIsStillProcessed()
        {
            XElement body = Processed(280, 490, 220, 430, 150);
            // Only the first log loses its ProductKey.
            body.Element(Ns + "Log").Element(Ns + "ProductKey").Remove();

            XElement stem = Stems(Run(StandardSettings(), Report(ObjectDefinition(1), Stem(1, 1, STP, null, body))))[0];

            Assert.NotNull(Biomass(stem, "Residues"));
        }

        [Fact]
        public void EachQuantityCarriesItsUnitAndAnAverageMoistureOf50Gives50()
        {
            // Each quantity is also used as its result title, so the unit can be looked up with
            // the same key.
            var units = new Dictionary<string, string> { { "Dry weight", "kgDM" }, { "Fresh weight", "kgFM" }, { "Energy dry", "kWh(dry)" },
                { "Energy fresh", "kWh(fresh)" }, { "Solid volume", "m3solid" }, { "Chip volume", "m3loose" }, { "Moisture content", "%" } };
            // The Average moisture of 50 sits on the pine group, and the stem read is the standard
            // report's first stem, a pine.
            XDocument settings = Settings(Block("Main", Item("Fixed", "T26", E("MoistureContent", E("Average", 50))),
                E("ResultRequest", units.Keys.Select(q => StemBiomass(q, "Harvested", q)), StumpBiomass("Stump", "Energy dry"),
                    StemInfo("TreeHeight", "DominantHeight", "HeightToCrown", "EstimatedTop:Solid volume on bark", "ProcessedStem:Solid volume under bark"))));

            XElement stem = Stems(Run(settings, StandardReport()))[0];

            Assert.All(units, unit => Assert.Equal(unit.Value, (string)Biomass(stem, unit.Key).Attribute("Unit")));
            Assert.Equal("kWh(dry)", (string)Biomass(stem, "Stump").Attribute("Unit"));
            XElement info = BRINEZAResults(stem).Element(Ns + "StemInfo");
            // The units follow the StemInfo order of the request: height in cm, dominant height in
            // m, height to crown in cm, and the two volumes by their Quantity attribute.
            Assert.Equal(new[] { "cm", "m", "cm", "m3sobEstimated", "m3sub" }, info.Elements().Select(e => (string)e.Attribute("Unit")));
            Assert.Equal("50", Biomass(stem, "Moisture content").Value);
        }
        #endregion

        #region - CopySettings
        [Theory]
        [InlineData("Minimal", "BRINEZASettingsID ResultRequest")]
        [InlineData("Default", "BRINEZASettingsID Description DefaultCoordinate CopySettings BRINEZASettingsItem ResultRequest")]
        [InlineData("Default and StemDefaultValues", "BRINEZASettingsID Description DefaultCoordinate CopySettings BRINEZASettingsItem StemDefaultValues ResultRequest")]
        public void CopySettingsExportsWhatItsModeKeeps(string mode, string exported)
        {
            // Besides the defaults D that the species groups use, the block holds a second
            // StemDefaultValues, Unused, and even the fullest mode exports only one.
            XDocument settings = Settings(Block("Main", E("CopySettings", mode), Item("Fixed", "T26"), StemDefaults("Always"),
                E("StemDefaultValues", E("StemDefaultsID", "Unused"), E("Optimization", "Never")), StandardResults()));

            XElement export = ExportedSettings(Run(settings, Report(ObjectDefinition(1), Pine(1), Pine(2), Pine(3))));

            // Minimal keeps only the id and the result request. Default adds the description,
            // coordinate, CopySettings and items, and the third mode also keeps StemDefaultValues.
            Assert.Equal(exported, string.Join(" ", export.Elements().Select(e => e.Name.LocalName)));
            if (mode == "Default and StemDefaultValues")
                Assert.Equal(new[] { "0", "3" }, export.Descendants(Ns + "SampleCount").Select(e => e.Value));
        }
        #endregion
    }
}
