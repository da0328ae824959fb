/*
 * Runs each engine job through WDCEmbEngine with the configured engine: engine info, trueview,
 * lettering preview, writing a design then reading it back, and the error text of failing calls.
 * Each test gets its own temporary folder for output files, and Dispose deletes it with its
 * contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Ixsara.Engines.WDCEmbEngine.Tests
{
    /// <summary>
    /// The engine jobs, through WDCEmbEngine with the App.config's engine, the stand-in POS engine.
    /// </summary>
    public class WDCEmbEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this initializer gives each test a fresh
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("wdcembengine").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EngineInfoGivesTheAlphabetsAndTheDllFileVersion()
        {
            XmlEngineInfo engineInfo = WDCEmbEngine.GetEngineInfo();

            Assert.Equal(new[] { "block", "script", "serif" }, engineInfo.engine_info.alphabets.Select(a => a.name));
            // EngineDll is expected to be the configured file name joined to the current
            // directory.
            string engineDll = Path.Combine(Environment.CurrentDirectory, "WDCEmbEnginePOS.dll");
            Assert.Equal(engineDll, WDCEmbEngine.EngineDll);
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(engineDll);
            // The engine_version fields must match the DLL's product version parts, in order, with
            // the last one in the field named privat.
            Assert.Equal(new[] { fileVersion.ProductMajorPart, fileVersion.ProductMinorPart, fileVersion.ProductBuildPart, fileVersion.ProductPrivatePart },
                         new[] { engineInfo.engine_info.engine_version.major, engineInfo.engine_info.engine_version.minor,
                                 engineInfo.engine_info.engine_version.build, engineInfo.engine_info.engine_version.privat });
            // Only the start is checked, up to the major part of the product version; the rest of
            // the string is not pinned.
            Assert.StartsWith(" (" + engineDll + ", ver " + fileVersion.ProductMajorPart + ".", WDCEmbEngine.EngineVersion);
        }

        [Fact]
        public void TrueviewOfEveryDecorationType()
        {
            XmlDesignInfo designInfo = WDCEmbEngine.GenerateTrueview(Specs.Document(folder, Specs.AllDecorations()));

            // Five decorations give five objects and six threads give six colours, and the size
            // echoes the spec's 120 by 80.5 location.
            Assert.Equal(5, designInfo.design_info.num_objects);
            Assert.Equal(Specs.ThreadsInAllDecorations, designInfo.design_info.num_colours);
            Assert.Equal(120, designInfo.design_info.width);
            Assert.Equal(80.5, designInfo.design_info.height);
            Colorway colorway = Assert.Single(designInfo.design_info.colorways);
            // The single colorway lists the threads in decoration order.
            Assert.Equal(new[] { "1801", "1802", "1803", "1804", "1805", "1806" }, colorway.threads.Select(t => t.code));
            Assert.True(File.Exists(colorway.file));
            // There is one entry per thread. The design has no thread and so no entry, while the
            // team name lettering and the monogram each appear twice for their two threads.
            Assert.Equal(new[] { "lettering", "team_name_lettering", "team_name_lettering", "scribble", "monogram", "monogram" },
                         designInfo.design_info.stop_sequence.Select(s => s.element));
        }

        [Fact]
        public void LetteringPreviewOfOneLetteringAndRefusalOfNone()
        {
            XmlDesignInfo designInfo = WDCEmbEngine.GenerateLetteringPreview(Specs.Document(folder, Specs.Lettering()));
            Assert.Equal("Madeira", Assert.Single(Assert.Single(designInfo.design_info.colorways).threads).brand);

            // A document whose only decoration is a design is refused. The message names the entry
            // point and the return code's name on separate lines.
            Exception e = Assert.Throws<Exception>(() => WDCEmbEngine.GenerateLetteringPreview(Specs.Document(folder, new design { file = "logo.emb" })));
            Assert.Equal("Call to WDCEmbEngine_GenerateLetteringPreview failed.\nReturn code: ERROR_NOT_A_SINGLE_LETTERING_DESIGN", e.Message);
        }

        [Fact]
        public void GenerateDesignThenReadItsDesignInfo()
        {
            XmlEngineDocument spec = Specs.Document(folder, Specs.AllDecorations());
            Assert.True(WDCEmbEngine.SupportsCreateDesign());
            XmlDesignInfo generated = WDCEmbEngine.GenerateDesign(spec);
            Assert.True(File.Exists(spec.output.design_file));

            XmlDesignInfo read = WDCEmbEngine.GetDesignInfo(spec.output.design_file);
            // Comparing the serialized XML checks every field at once, with no need for equality
            // members on the result classes.
            Assert.Equal(StringXmlSerializer.Serialize(generated), StringXmlSerializer.Serialize(read));

            XmlDesignInfo withTrueview = WDCEmbEngine.GetDesignInfoAndTrueview(spec.output.design_file);
            Assert.Equal(generated.design_info.num_colours, withTrueview.design_info.num_colours);
            string trueview = withTrueview.design_info.colorways[0].file;
            // The trueview comes back in a file other than the spec's trueview_file, and that file
            // must exist.
            Assert.NotEqual(spec.output.trueview_file, trueview);
            Assert.True(File.Exists(trueview));
        }

        [Fact]
        public void DesignInfoOfAMissingFileNamesTheEngineError()
        {
            Exception e = Assert.Throws<Exception>(() => WDCEmbEngine.GetDesignInfo(Path.Combine(folder, "missing.emb")));
            Assert.Equal("Call to WDCEmbEngine_GetDesignInfo failed.\nReturn code: ERROR_INVALID_FILENAME", e.Message);
        }

        [Fact]
        public void ErrorCodeWithoutANameIsGivenInHex()
        {
            // A code with no name is written as "0x" plus eight uppercase hex digits, while a
            // named code such as 1359 gives its name.
            Assert.Equal("0x22100012", ErrorCodes.GetErrorCode(0x22100012));
            Assert.Equal("ERROR_INTERNAL_ERROR", ErrorCodes.GetErrorCode(1359));
        }
    }
}
