/*
 * Checks the Localizer's language index, where 0 is zh, 1 is en and 2 is ko, along with its
 * lookup, Korean wrapping and placeholder consistency across the three languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Syvonex.Setup.Tests
{
    public class LocalizerTests
    {
        [Fact]
        public void ParseTakesRegionSuffixesAndRefusesNearMisses()
        {
            // Region suffixes, any letter case and trailing space are accepted, so KO-kr gives 2,
            // while a three-letter code or null gives -1.
            Assert.Equal(0, Localizer.Parse("zh-CN"));
            Assert.Equal(2, Localizer.Parse("KO-kr "));
            Assert.Equal(-1, Localizer.Parse("zho"));
            Assert.Equal(-1, Localizer.Parse(null));
        }

        [Fact]
        public void SetWrapsAndNextCyclesEnKoZh()
        {
            // Set wraps values that are out of range, 3 to 0 and -1 to 2, and Next steps one index
            // up, so starting from en it visits ko, zh and then en again.
            Localizer.Set(3);
            Assert.Equal(0, Localizer.Lang);
            Localizer.Set(-1);
            Assert.Equal(2, Localizer.Lang);
            Localizer.Set(1);
            var seen = new List<string> { Localizer.Code };
            for (int i = 0; i < 3; i++)
            {
                Localizer.Next();
                seen.Add(Localizer.Code);
            }
            Assert.Equal(new[] { "en", "ko", "zh", "en" }, seen);
        }

        [Fact]
        public void MissingKeyShowsBracketsAndOnlyKoreanIsJoined()
        {
            Assert.Equal("[no_such_key]", Localizer.T("no_such_key"));
            Localizer.Set(2);
            // In Korean only, a word joiner U+2060 goes between the letters of a word so a line
            // cannot break inside it, while spaces stay breakable.
            Assert.Equal("가\u2060나 다", Localizer.Wrap("가나 다"));
            Localizer.Set(1);
            Assert.Equal("ab c", Localizer.Wrap("ab c"));
        }

        [Fact]
        public void EveryLanguageUsesTheSamePlaceholders()
        {
            foreach (string key in Localizer.Keys)
            {
                // For each key, the distinct sorted {n} indices of each language are joined into
                // one string, and the three strings must be equal.
                var sets = Enumerable.Range(0, 3).Select(l => string.Join(",",
                    Regex.Matches(Localizer.Raw(key, l), @"\{(\d+)\}").Cast<Match>()
                        .Select(m => m.Groups[1].Value).Distinct().OrderBy(v => v))).ToList();
                Assert.True(sets[0] == sets[1] && sets[1] == sets[2], key + ": " + string.Join(" | ", sets));
            }
            Assert.Throws<FormatException>(() => Localizer.F("err_code_other"));
        }
    }
}
