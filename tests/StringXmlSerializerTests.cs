/*
 * Tests StringXmlSerializer. A document holding every decoration type must round-trip under an
 * "xml" root, with each decoration element named after its class. Repeated reads of one type must
 * load no further assemblies. Unknown attributes or elements must make Deserialize throw.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Ixsara.Engines.WDCEmbEngine.Tests
{
    /// <summary>
    /// Not run beside the other tests, so the count of loaded assemblies below is this class's own.
    /// </summary>
    [CollectionDefinition(nameof(StringXmlSerializerTests), DisableParallelization = true)]
    [Collection(nameof(StringXmlSerializerTests))]
    public class StringXmlSerializerTests
    {
        [Fact]
        public void EachDecorationTypeSerializesUnderItsClassNameAndReadsBack()
        {
            // "out" only goes into the output paths, and nothing is written there.
            string xml = StringXmlSerializer.Serialize(Specs.Document("out", Specs.AllDecorations()));

            XElement root = XElement.Parse(xml);
            Assert.Equal("xml", root.Name.LocalName);
            Assert.Equal(new[] { "design", "lettering", "team_name_lettering", "scribble", "monogram" },
                         root.Element("decorations").Elements().Select(e => e.Name.LocalName));

            XmlEngineDocument back = StringXmlSerializer.Deserialize<XmlEngineDocument>(xml);
            Assert.Equal(5, back.decorations.Count);
            Assert.Equal("Abc & Co", ((lettering)back.decorations[1]).simple_lettering.text);
        }

        [Fact]
        public void RepeatedReadsLoadNoFurtherSerializationAssembly()
        {
            string xml = "<xml><design_info num_objects=\"1\"/></xml>";
            // The first read comes before the count, so anything it loads is already included; the
            // three later reads must add nothing.
            StringXmlSerializer.Deserialize<XmlDesignInfo>(xml);
            int loaded = AppDomain.CurrentDomain.GetAssemblies().Length;

            for (int i = 0; i < 3; i++)
                Assert.Equal(1, StringXmlSerializer.Deserialize<XmlDesignInfo>(xml).design_info.num_objects);
            Assert.Equal(loaded, AppDomain.CurrentDomain.GetAssemblies().Length);
        }

        [Theory]
        [InlineData("<xml><design_info bogus=\"1\"/></xml>", "Attribute")]
        [InlineData("<xml><design_info><bogus/></design_info></xml>", "Element")]
        public void StrictReaderThrowsOnWhatTheClassesDontDeclare(string xml, string kind)
        {
            Exception e = Assert.ThrowsAny<Exception>(() => StringXmlSerializer.Deserialize<XmlDesignInfo>(xml));
            // The message sits on the inner exception. The column varies with the input, so the
            // pattern takes any number, as in "(1, n)".
            Assert.Matches(@"^Unknown " + kind + @" encountered at \(1, \d+\): bogus\. Expected: ", e.InnerException.Message);
        }
    }
}
