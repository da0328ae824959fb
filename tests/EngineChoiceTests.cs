/*
 * Checks that the EngineDLL setting decides which engine WDCEmbEngine uses. Each case writes a
 * temporary config naming its DLL and points APP_CONFIG_FILE at it. It then loads fresh copies of
 * the library and ConfigurationManager into a collectible context and calls one method by
 * reflection. The finally block restores the setting, unloads the context and deletes the file.
 * Each outcome is compared as text: either the result's ToString, or the exception type name with
 * its innermost message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Ixsara.Engines.WDCEmbEngine.Tests
{
    /// <summary>
    /// WDCEmbEngine picks its engine once per process, so each case loads its own copy of the
    /// library, with its own ConfigurationManager reading a config whose EngineDLL is the case's.
    /// </summary>
    public class EngineChoiceTests
    {
        [Theory]
        [InlineData("wdcembengine.dll", "SupportsCreateDesign", "False")]
        [InlineData("WDCEmbEngineEWA.dll", "GetEngineInfo", "Ixsara.Engines.WDCEmbEngine.XmlEngineInfo")]
        [InlineData("WDCEmbEngineJanome.dll", "GetDesignInfo", "Exception: Method WDCEmbEngine_GetDesignInfo cannot be found in WDCEmbEngineJanome.dll")]
        [InlineData("Other.dll", "SupportsCreateDesign", "TypeInitializationException: Unsupported engine dll name: Other.dll")]
        public void TheConfiguredFileNamePicksTheEngine(string engineDll, string method, string outcome)
        {
            Assert.Equal(outcome, FirstCall(engineDll, method));
        }

        private static string FirstCall(string engineDll, string method)
        {
            // GetTempFileName creates an empty file, which the next line overwrites with the
            // one-setting config.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key=\"EngineDLL\" value=\"" + engineDll + "\" /></appSettings></configuration>");
            // The library's own ConfigurationManager has read its config before the path changes.
            Assert.NotNull(WDCEmbEngine.EngineDll);
            // The old value is kept because every test in the process shares this AppDomain
            // setting.
            object configFile = AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE");
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            // The context is collectible through base(true), which is what lets Unload in the
            // finally block release the copies.
            LibraryCopy library = new LibraryCopy();
            try
            {
                // Asking this context for the library's name goes through LibraryCopy.Load, so the
                // type found is the fresh copy, not the one this test class uses.
                MethodInfo call = library.LoadFromAssemblyName(typeof(WDCEmbEngine).Assembly.GetName())
                                         .GetType(typeof(WDCEmbEngine).FullName).GetMethod(method);
                // Every parameter gets null; parameterless methods get an empty array. A bool
                // result prints as "False" and a class prints as its full type name.
                return call.Invoke(null, new object[call.GetParameters().Length]).ToString();
            }
            catch (TargetInvocationException e)
            {
                // The type name comes from the exception the method threw, and the message comes
                // from one level deeper when there is one. For example, a
                // TypeInitializationException shows the inner "Unsupported engine dll name:
                // Other.dll".
                return e.InnerException.GetType().Name + ": " + (e.InnerException.InnerException ?? e.InnerException).Message;
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile);
                library.Unload();
                File.Delete(config);
            }
        }

        private class LibraryCopy : AssemblyLoadContext
        {
            public LibraryCopy() : base(true) { }

            /// <summary>
            /// Only the library and ConfigurationManager are loaded again from the base directory.
            /// Returning null leaves every other assembly to the default context.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                bool copied = name.Name == typeof(WDCEmbEngine).Assembly.GetName().Name || name.Name == "System.Configuration.ConfigurationManager";
                return copied ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
            }
        }
    }
}
