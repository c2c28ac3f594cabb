/*
 * Checks the resources embedded in the setup assembly. Every element that SetupWindow.cs looks up
 * by name must exist in SetupWindow.xaml with the same type, and the licence text must not be
 * blank.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Syvonex.Setup.Tests
{
    public class ResourceTests
    {
        private static Stream Resource(string name)
        {
            return typeof(Localizer).Assembly.GetManifestResourceStream("Syvonex.Setup." + name);
        }

        [Fact]
        public void LayoutHoldsEveryElementTheWindowLooksUp()
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XDocument layout;
            using (Stream s = Resource("SetupWindow.xaml")) layout = XDocument.Load(s);
            // ToDictionary throws on a repeated x:Name, so duplicate names also fail the test.
            var named = layout.Descendants().Where(e => e.Attribute(x + "Name") != null)
                .ToDictionary(e => e.Attribute(x + "Name").Value);

            string code = File.ReadAllText(SourceFile("SetupWindow.cs"));
            // Find<T>("name") lookups keep only the last part of a qualified type name, and
            // Button("name") lookups are taken as Button elements.
            var lookups = Regex.Matches(code, @"Find<(?:\w+\.)*(\w+)>\(""(\w+)""\)").Cast<Match>()
                .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value })
                .Concat(Regex.Matches(code, @"Button\(""(\w+)""\)").Cast<Match>()
                    .Select(m => new[] { "Button", m.Groups[1].Value })).ToList();
            // Requiring more than 50 matches guards against the patterns silently matching
            // nothing.
            Assert.True(lookups.Count > 50);
            foreach (string[] lookup in lookups)
            {
                Assert.True(named.ContainsKey(lookup[1]), lookup[1] + " is missing");
                XElement element = named[lookup[1]];
                Assert.Equal(lookup[0], element.Name.LocalName);
                // Names inside a ControlTemplate belong to the template's own name scope, so the
                // window could not reach them by name.
                Assert.DoesNotContain(element.Ancestors(), a => a.Name.LocalName == "ControlTemplate");
            }
        }

        [Fact]
        public void LicenceIsEmbedded()
        {
            using (Stream s = Resource("LICENSE.txt"))
            using (var reader = new StreamReader(s))
                Assert.False(string.IsNullOrWhiteSpace(reader.ReadToEnd()));
        }

        private static string SourceFile(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "src", name);
        }
    }
}
