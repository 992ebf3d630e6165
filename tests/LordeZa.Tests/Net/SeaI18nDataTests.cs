/*
 * Checks the translation table from SeaI18nData.Build, a dictionary from text key to a dictionary
 * from language code to text. Each key must carry non-empty text in exactly the ten listed
 * languages, and each Build call must hand out a new, independent table.
 */
using LordeZa.Net;
using Xunit;

namespace LordeZa.Tests.Net
{
    public class SeaI18nDataTests
    {
        /// <summary>
        /// Order does not matter; the count check below makes sure no row holds a code outside this
        /// list.
        /// </summary>
        static readonly string[] Codes = { "en", "de", "fr", "es", "pt-BR", "it", "pl", "tr", "ru", "zh-CN" };

        [Fact]
        public void Build_GivesEachKeysTextByLanguage()
        {
            var d = SeaI18nData.Build();
            Assert.Equal("Ship", d["menu_ship"]["en"]);
            Assert.Equal("Schiff", d["menu_ship"]["de"]);
            Assert.Equal("Gemi", d["menu_ship"]["tr"]);
            Assert.Equal("舰船", d["menu_ship"]["zh-CN"]);
            // Each column holds its own language's text: German is not left in Turkish, Italian not in Portuguese.
            Assert.Equal("Kapitänstisch", d["menu_hub_title"]["de"]);
            Assert.Equal("Elite-Schiffsauswahl", d["elite_ship_selection_title"]["de"]);
            Assert.Equal("Selezione nave d'élite", d["elite_ship_selection_title"]["it"]);
        }

        [Fact]
        public void EveryKey_HasTextInEveryLanguage_AndNoOther()
        {
            foreach (var row in SeaI18nData.Build())
            {
                // Equal counts plus every listed code present means a row has no extra language.
                Assert.Equal(Codes.Length, row.Value.Count);
                foreach (string c in Codes)
                    Assert.False(string.IsNullOrEmpty(row.Value[c]), row.Key + "/" + c);
            }
        }

        [Fact]
        public void Build_ReturnsAFreshTableEachCall()
        {
            var first = SeaI18nData.Build();
            // Changing an inner text and removing a key from the first table must not show up in
            // the second, so Build rebuilds the inner dictionaries as well as the outer one.
            first["menu_ship"]["en"] = "changed";
            first.Remove("menu_fleet");
            var second = SeaI18nData.Build();
            Assert.Equal("Ship", second["menu_ship"]["en"]);
            Assert.True(second.ContainsKey("menu_fleet"));
        }
    }
}
