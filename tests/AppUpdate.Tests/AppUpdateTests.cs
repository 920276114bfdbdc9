/*
 * Checks the built updater without running WPF. It finds the src folder from the test output
 * directory and loads AppUpdate.exe from the bin subfolder for the test's own build configuration.
 * It uses regular expressions to pull string keys, dictionary file names and resource names out of
 * the code-behind and window XAML. Each test checks those names against the compiled BAML list,
 * the eng and chn dictionaries, or the exe's embedded manifest resources.
 */
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace AppUpdate.Tests
{
    // WPF can't load here: these tests read the built AppUpdate.exe as a file and the XAML and
    // code-behind as text.
    public class AppUpdateTests
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Keep this above Code, Window and Exe: static initializers run in textual order, and
        /// those fields read Src.
        /// </summary>
        static readonly string Src = FindSrc();

        static string FindSrc()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor holds the project file, Parent reaches null at the root and the next
            // FullName throws, which fails type initialisation for every test.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "AppUpdate.csproj")))
            {
                dir = dir.Parent!;
            }
            return Path.Combine(dir.FullName, "src");
        }

        static readonly string Code = File.ReadAllText(Path.Combine(Src, "MainWindow.xaml.cs"));

        static readonly string Window = File.ReadAllText(Path.Combine(Src, "MainWindow.xaml"));

        static XDocument Xaml(string name) => XDocument.Load(Path.Combine(Src, name));

        /// <summary>
        /// The test assembly's configuration, such as Debug, picks the bin subfolder, so both
        /// projects must be built in the same configuration.
        /// </summary>
        static readonly Assembly Exe = Assembly.LoadFrom(Path.Combine(Src, "bin",
            typeof(AppUpdateTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration,
            "net48", "AppUpdate.exe"));

        /// <summary>
        /// Returns the literal from a declaration like string chDir = "..."; a failed match yields
        /// an empty string rather than throwing.
        /// </summary>
        static string Field(string name) => Regex.Match(Code, @"string " + name + @" = ""([^""]*)"";").Groups[1].Value;

        static Dictionary<string, string> Strings(string dictionary) =>
            Xaml(dictionary).Root!.Elements().ToDictionary(e => (string)e.Attribute(X + "Key")!, e => e.Value);

        /// <summary>
        /// Keys in g.resources are lowercase relative paths such as mainwindow.baml, which is why
        /// callers lowercase or rename .xaml to .baml.
        /// </summary>
        static HashSet<string> CompiledXaml()
        {
            var names = new HashSet<string>();
            using var reader = new ResourceReader(Exe.GetManifestResourceStream("AppUpdate.g.resources")!);
            IDictionaryEnumerator e = reader.GetEnumerator();
            while (e.MoveNext())
            {
                names.Add((string)e.Key);
            }
            return names;
        }

        /// <summary>
        /// Takes the first Source-bearing dictionary in document order, assumed to be the one
        /// loaded at startup.
        /// </summary>
        static string FirstMergedDictionary() =>
            (string)Xaml("App.xaml").Descendants().First(e => e.Name.LocalName == "ResourceDictionary" && e.Attribute("Source") != null).Attribute("Source")!;

        [Fact]
        public void WindowIsBuiltAndBothDictionariesHoldEveryTextItReads()
        {
            XDocument app = Xaml("App.xaml");
            Assert.Contains(((string)app.Root!.Attribute("StartupUri")!).Replace(".xaml", ".baml").ToLowerInvariant(), CompiledXaml());

            // Each match fills only one group: group 1 for the first argument of
            // setUpdateStatusContext or Getsource, group 2 for the third argument of resetWindow.
            var keys = Regex.Matches(Code, @"(?:setUpdateStatusContext|Getsource)\(""(\w+)""|resetWindow\(\w+, \w+, ""(\w+)""")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .Concat(Regex.Matches(Window, @"\{DynamicResource (\w+)\}").Select(m => m.Groups[1].Value))
                .ToHashSet();
            // These guard against the regexes silently matching nothing, which would make the loop
            // below pass vacuously.
            Assert.Contains("error10", keys);
            Assert.Contains("title", keys);
            foreach (string dictionary in new[] { "eng.xaml", "chn.xaml" })
            {
                Dictionary<string, string> strings = Strings(dictionary);
                foreach (string key in keys)
                {
                    Assert.True(strings.TryGetValue(key, out string? text) && text.Length > 0, dictionary + " lacks " + key);
                }
            }
        }

        [Fact]
        public void LanguageSwitchLoadsTheOtherDictionaryEachClick()
        {
            var cases = Regex.Matches(Code, @"case ""([^""]+)"":\s*resource\.Source = new Uri\(""(\w+\.xaml)""")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            Assert.Equal(2, cases.Count);
            Assert.Contains(FirstMergedDictionary(), cases.Values);

            // The button text each dictionary supplies must be a case label that loads the other
            // dictionary, so repeated clicks alternate between the two.
            string key = Regex.Match(Window, @"x:Name=""languageChange"" Content=""\{DynamicResource (\w+)\}""").Groups[1].Value;
            HashSet<string> compiled = CompiledXaml();
            foreach (string dictionary in cases.Values)
            {
                Assert.Contains(dictionary.Replace(".xaml", ".baml"), compiled);
                string shown = Strings(dictionary)[key];
                Assert.True(cases.ContainsKey(shown), dictionary + " shows " + shown + ", which language_Click doesn't switch on");
                Assert.NotEqual(dictionary, cases[shown]);
            }
        }

        [Fact]
        public void FirmwareImagesAreEmbeddedUnderTheNamesTheUpdateReads()
        {
            foreach (string name in new[] { Field("mcuFirmwarePath"), Field("ChargeFirmwarePath") })
            {
                using Stream? image = Exe.GetManifestResourceStream(name);
                Assert.True(image != null && image.Length > 0, name + " is missing or empty");
            }
        }

        [Fact]
        public void DriverFilesAreEmbeddedUnderTheNamesTheInstallCopies()
        {
            // Each argument is a field name, resolved through Field to its literal file name;
            // exactly nine calls are expected.
            string[] files = Regex.Matches(Code, @"CreateTmpFile\((\w+)\);").Select(m => Field(m.Groups[1].Value)).ToArray();
            Assert.Equal(9, files.Length);
            foreach (string file in files)
            {
                Assert.NotNull(Exe.GetManifestResourceStream(Field("chDir") + file));
            }
        }
    }
}
