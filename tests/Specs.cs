/*
 * Builds the engine documents the tests share: a fixed 120 by 80.5 location, output paths under a
 * given folder, and the given decorations in order. AllDecorations gives one decoration of each of
 * five types, in the order design, lettering, team name lettering, scribble and monogram. Their
 * threads use codes 1801 to 1806.
 */
using System.Collections.Generic;
using System.IO;

namespace Ixsara.Engines.WDCEmbEngine.Tests
{
    /// <summary>
    /// Specs as a caller builds them: one decoration of each type, with their threads.
    /// </summary>
    static class Specs
    {
        /// <summary>
        /// Counts every Thread call in AllDecorations. The design has none, the lettering one, the
        /// team name lettering two (its own and its name's), the scribble one and the monogram two,
        /// for a total of 6.
        /// </summary>
        public const int ThreadsInAllDecorations = 6;

        public static XmlEngineDocument Document(string folder, params decoration[] decorations)
        {
            return new XmlEngineDocument
            {
                location = new location { width = 120, height = 80.5f },
                output = new output
                {
                    trueview_file = Path.Combine(folder, "trueview.bmp"),
                    design_file = Path.Combine(folder, "design.emb")
                },
                decorations = new List<decoration>(decorations)
            };
        }

        public static thread Thread(string code)
        {
            // Every thread gets colour 255, so threads differ only by code and description.
            return new thread { color = 255, code = code, brand = "Madeira", description = "thread " + code };
        }

        public static lettering Lettering()
        {
            return new lettering
            {
                simple_lettering = new simple_lettering { text = "Abc & Co", alphabet_name = "block" },
                thread = Thread("1801")
            };
        }

        public static decoration[] AllDecorations()
        {
            // The order matters: the tests expect element names and the stop sequence in this same
            // decoration order.
            return new decoration[]
            {
                new design { file = "logo.emb", colorway = "1", transform = new transform { scale = 1 } },
                Lettering(),
                new team_name_lettering
                {
                    simple_lettering = new simple_lettering { alphabet_name = "script" },
                    thread = Thread("1802"),
                    team_name_options = new team_name_options { output = TeamNameOutput.multiple_designs },
                    team_names = { new team_name { name1 = "Smith", name2 = "10", thread = Thread("1803") } }
                },
                new scribble { file = "scribble.xml", thread = Thread("1804") },
                new monogram
                {
                    monogram_lettering = new monogram_lettering { text = "AB", is_initials = true, thread = Thread("1805") },
                    monogram_ornament = new monogram_ornament
                    {
                        style = MonogramOrnamentStyle.cycle,
                        positions = new List<MonogramOrnamentPosition> { MonogramOrnamentPosition.top_left },
                        thread = Thread("1806")
                    }
                }
            };
        }
    }
}
