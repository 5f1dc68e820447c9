/*
 * Checks that a settings export is written for an object definition with no stems of its own. Both
 * stems belong to object 1, yet objects 1 and 2 both export block Main.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static BRINEZA.Tests.Documents;

namespace BRINEZA.Tests
{
    public class ObjectDefinitionTests
    {
        [Fact]
        public void AnObjectDefinitionWithoutStemsIsProcessedAndGetsItsSettingsExport()
        {
            XDocument report = Report(ObjectDefinition(1), ObjectDefinition(2), Pine(1, At(63.5, 17.5)), Spruce(2, At(63.5, 17.5)));

            XDocument processed = Run(StandardSettings(), report);

            Assert.All(Stems(processed), stem => Assert.NotNull(BRINEZAResults(stem)));
            Assert.Equal("Main", (string)ExportedSettings(processed, 1).Element(Ns + "BRINEZASettingsID"));
            Assert.Equal("Main", (string)ExportedSettings(processed, 2).Element(Ns + "BRINEZASettingsID"));
        }
    }
}
