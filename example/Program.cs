/*
 * Prints the engine's version and alphabet names, then builds one spec holding a single lettering
 * in the engine's first alphabet. It runs the lettering preview and trueview jobs on that spec and
 * prints each returned design info. Only when the engine reports that it creates designs does it
 * also write the design file and print the info read back from it. A wrong argument count returns
 * 2, success returns 0, and any exception inside the try returns 1.
 */
using System;
using System.IO;
using System.Linq;

namespace Ixsara.Engines.WDCEmbEngine.Example
{
    /// <summary>
    /// Uses the engine that App.config's EngineDLL names: prints its alphabets, makes a lettering
    /// preview and a trueview of one lettering and, where the engine creates designs, its design file.
    /// Arguments: the lettering text and a folder for the output files.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Example <lettering text> <output folder>");
                return 2;
            }
            // CreateDirectory also succeeds when the folder already exists, and its full path
            // makes both output paths absolute.
            string folder = Directory.CreateDirectory(args[1]).FullName;
            try
            {
                // EngineVersion is appended with no separator because the tests show it begins
                // with " (" followed by the engine path.
                Console.WriteLine("Engine" + WDCEmbEngine.EngineVersion);
                XmlEngineInfo engineInfo = WDCEmbEngine.GetEngineInfo();
                Console.WriteLine("Alphabets: " + string.Join(", ", engineInfo.engine_info.alphabets.Select(a => a.name)));

                XmlEngineDocument spec = new XmlEngineDocument
                {
                    location = new location { width = 200, height = 60 },
                    output = new output
                    {
                        trueview_file = Path.Combine(folder, "trueview.bmp"),
                        design_file = Path.Combine(folder, "design.emb")
                    }
                };
                // The initializer above sets no decorations, so this adds to the list the document
                // already holds.
                spec.decorations.Add(new lettering
                {
                    simple_lettering = new simple_lettering { text = args[0], alphabet_name = engineInfo.engine_info.alphabets[0].name },
                    thread = new thread { color = 0x0000FF, code = "1801", brand = "Madeira" }
                });

                Print("Lettering preview", WDCEmbEngine.GenerateLetteringPreview(spec));
                Print("Trueview", WDCEmbEngine.GenerateTrueview(spec));
                if (WDCEmbEngine.SupportsCreateDesign())
                {
                    // The result is not used; the info printed below is read back from the written
                    // file, which the tests show serializes the same as the generate result.
                    WDCEmbEngine.GenerateDesign(spec);
                    Print("Design " + spec.output.design_file, WDCEmbEngine.GetDesignInfo(spec.output.design_file));
                }
                else
                {
                    Console.WriteLine("This engine creates no designs.");
                }
                return 0;
            }
            catch (Exception e)
            {
                // Walking the inner exceptions shows the real cause under wrappers such as the
                // TypeInitializationException raised when the configured engine name is
                // unsupported.
                for (Exception cause = e; cause != null; cause = cause.InnerException)
                {
                    Console.Error.WriteLine(cause.Message);
                }
                return 1;
            }
        }

        /// <summary>
        /// Writes one summary line per design info, then one line per colorway, naming the colorway
        /// through its ToString and giving its file.
        /// </summary>
        static void Print(string title, XmlDesignInfo designInfo)
        {
            design_info info = designInfo.design_info;
            Console.WriteLine(title + ": " + info.num_objects + " objects, " + info.num_colours + " colours, " +
                              info.width + " x " + info.height + " points");
            foreach (Colorway colorway in info.colorways)
            {
                Console.WriteLine("  colorway " + colorway + ": " + colorway.file);
            }
        }
    }
}
