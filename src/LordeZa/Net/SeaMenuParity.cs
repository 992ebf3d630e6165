/*
 * Turns the string ids used by the ranking, market, guild, settings, elite and quest menus into
 * display text, mostly by passing a fixed key to SeaI18n.T, and holds the id arrays those menus
 * are built from. Label lookups hand back the id itself for an unknown id, while the ranking
 * formula, insight and hint lookups give an empty string. The remaining helpers parse numbers and
 * ids out of strings, format a score breakdown, dates and quest rewards, filter loosely typed
 * market items and derive guild bonuses.
 */
using System;
using System.Collections.Generic;

namespace LordeZa.Net
{
    /// <summary>Menü sekme kimlikleri, etiketleri ve biçimlendirme yardımcıları (ranking, market, guild, settings, elite, quest).</summary>
    public static class SeaMenuParity
    {
        /// <summary>
        /// Each id has a case in RankingTabLabel, RankingFormula, RankingInsight,
        /// RankingScoreColumn and RankingStrategicHint; a new id without one falls to each lookup's
        /// default arm.
        /// </summary>
        public static readonly string[] RankingTabIds =
            { "rutbe", "rank_pts", "pirate", "battle", "elite", "guild" };

        /// <summary>
        /// Nineteen labels indexed by tier minus one, which sets ShipRankLabel's valid range to
        /// tiers 1 to 19.
        /// </summary>
        private static readonly string[] ShipRankLabelsTr =
        {
            "Tuz Çırağı", "Halat Neferi", "Pruva Gözcüsü", "Sığlık Akıncısı",
            "Yelken Pençesi", "Gülle Taşıyan", "Kıyı Kıranı", "Kara Pruvacı",
            "Sancak Avcısı", "Derya Gölgesi", "Kızıl Omurga", "Fırtınabiçen",
            "Kanrota Reisi", "Kara Sancaktar", "Derinlik Beyi", "Kargın Deryalı",
            "Abyssar Hanı", "Kara Sancak İmparatoru", "Denizlerin Hükümdarı",
        };

        /// <summary>
        /// The id is compared with item categories in ItemMatchesMarketCategory; the key is what
        /// MarketCategoryLabel translates.
        /// </summary>
        public static readonly (string id, string key)[] MarketCategoryIds =
        {
            ("cannon", "market_cat_cannon"),
            ("cannon_ammo", "market_cat_cannon_ammo"),
            ("ship", "market_cat_ship"),
            ("harpoon_ammo", "market_cat_harpoon_ammo"),
            ("sail", "market_cat_sail"),
            ("crew_team", "market_cat_crew_team"),
            ("mast", "market_cat_mast"),
            ("harpoon_gun", "market_cat_harpoon_gun"),
            ("consumable", "market_cat_consumable"),
            ("activatable", "market_cat_activatable"),
            ("vip_membership", "market_cat_vip_membership"),
        };

        public static readonly string[] GuildTabIds =
            { "overview", "members", "applications", "treasury", "islands", "relations" };

        public static readonly string[] SettingsTabIds = { "controls", "graphics", "sound" };

        public static readonly (SeaAudioManager.SoundCat cat, string labelKey)[] SoundCategoryDefs =
        {
            (SeaAudioManager.SoundCat.Cannon, "sound_cat_cannon"),
            (SeaAudioManager.SoundCat.Flare, "sound_cat_flare"),
            (SeaAudioManager.SoundCat.Skyfire, "sound_cat_skyfire"),
            (SeaAudioManager.SoundCat.Harpoon, "sound_cat_harpoon"),
            (SeaAudioManager.SoundCat.Impact, "sound_cat_impact"),
            (SeaAudioManager.SoundCat.Sink, "sound_cat_sink"),
            (SeaAudioManager.SoundCat.Repair, "sound_cat_repair"),
            (SeaAudioManager.SoundCat.Heal, "sound_cat_heal"),
            (SeaAudioManager.SoundCat.Menu, "sound_cat_menu"),
            (SeaAudioManager.SoundCat.Click, "sound_cat_click"),
            (SeaAudioManager.SoundCat.Buy, "sound_cat_buy"),
            (SeaAudioManager.SoundCat.Ambient, "sound_cat_ambient"),
        };

        /// <summary>
        /// Unlike the other tables, labels here are literal Turkish text, not translation keys.
        /// </summary>
        public static readonly (string id, string labelTr)[] GuildEmblems =
        {
            ("anchor", "Çapa"), ("ship", "Gemi"), ("ship-wheel", "Dümen"), ("sailboat", "Yelkenli"),
            ("compass", "Pusula"), ("navigation", "Navigasyon"), ("scroll", "Parşömen"),
            ("sword", "Kılıç"), ("swords", "Çapraz Kılıç"), ("shield", "Kalkan"), ("shield-half", "Yarım Kalkan"),
            ("crown", "Taç"), ("skull", "Kafatası"), ("flame", "Alev"), ("target", "Hedef"), ("crosshair", "Nişangah"),
            ("star", "Yıldız"), ("gem", "Mücevher"), ("life-buoy", "Can Simidi"), ("flag-triangle-right", "Bayrak"),
        };

        public static readonly string[] EliteTabIds =
        {
            "account", "elite_skins", "ship_depot", "captain_skills", "inventory",
        };

        public static readonly string[] MarketTabIds = { "items", "auction", "blackmarket" };

        public static string RankingTabLabel(string tab) => tab switch
        {
            "rutbe" => SeaI18n.T("ranking_tab_rutbe"),
            "rank_pts" => SeaI18n.T("ranking_tab_rank_pts"),
            "pirate" => SeaI18n.T("ranking_tab_pirate"),
            "battle" => SeaI18n.T("ranking_tab_battle"),
            "elite" => SeaI18n.T("ranking_tab_elite"),
            "guild" => SeaI18n.T("ranking_tab_guild"),
            _ => tab
        };

        /// <summary>
        /// Formula, insight and hint lookups return an empty string for an unknown tab, where the
        /// label lookups return the tab id.
        /// </summary>
        public static string RankingFormula(string tab) => tab switch
        {
            "rutbe" => SeaI18n.T("ranking_formula_rutbe"),
            "rank_pts" => SeaI18n.T("ranking_formula_rank_pts"),
            "pirate" => SeaI18n.T("ranking_formula_pirate"),
            "elite" => SeaI18n.T("ranking_formula_elite"),
            "battle" => SeaI18n.T("ranking_formula_battle"),
            "guild" => SeaI18n.T("ranking_formula_guild"),
            _ => ""
        };

        public static string RankingInsight(string tab) => tab switch
        {
            "rutbe" => SeaI18n.T("ranking_insight_rutbe"),
            "rank_pts" => SeaI18n.T("ranking_insight_rank_pts"),
            "pirate" => SeaI18n.T("ranking_insight_pirate"),
            "elite" => SeaI18n.T("ranking_insight_elite"),
            "battle" => SeaI18n.T("ranking_insight_battle"),
            "guild" => SeaI18n.T("ranking_insight_guild"),
            _ => ""
        };

        /// <summary>
        /// Headers are shared: rutbe and rank_pts use one key, pirate and guild both use the
        /// experience-points key, and an unknown tab gets a generic score label rather than an
        /// empty string.
        /// </summary>
        public static string RankingScoreColumn(string tab) => tab switch
        {
            "rutbe" or "rank_pts" => SeaI18n.T("ranking_rutbe_score_label"),
            "pirate" => SeaI18n.T("ranking_label_experience_points"),
            "elite" => SeaI18n.T("ranking_label_elite_points"),
            "battle" => SeaI18n.T("ranking_label_battle_points"),
            "guild" => SeaI18n.T("ranking_label_experience_points"),
            _ => SeaI18n.T("ranking_score_label"),
        };

        public static string RankingStrategicHint(string tab) => tab switch
        {
            "rutbe" => SeaI18n.T("ranking_hint_rutbe"),
            "rank_pts" => SeaI18n.T("ranking_hint_rank_pts"),
            "pirate" => SeaI18n.T("ranking_hint_pirate"),
            "elite" => SeaI18n.T("ranking_hint_elite"),
            "battle" => SeaI18n.T("ranking_hint_battle"),
            "guild" => SeaI18n.T("ranking_hint_guild"),
            _ => "",
        };

        public static string RankingLeagueTitle(int rank)
        {
            // Bands are tested upward and the first limit not exceeded wins: rank 37 fails 10,
            // passes 50 and gets the captain title; rank 0 or below is unranked, anything past 500
            // gets the candidate title.
            if (rank <= 0) return SeaI18n.T("ranking_label_unranked");
            if (rank <= 10) return SeaI18n.T("ranking_title_admiral");
            if (rank <= 50) return SeaI18n.T("ranking_title_captain");
            if (rank <= 200) return SeaI18n.T("ranking_title_pirate");
            if (rank <= 500) return SeaI18n.T("ranking_title_sailor");
            return SeaI18n.T("ranking_title_pirate_candidate");
        }

        public static string ShipRankLabel(int tier)
        {
            // Tiers are 1-based, tier 1 reading index 0; anything outside 1 to 19, including the 0
            // that ParseRankTier returns on failure, gives a numbered fallback such as "Rütbe 0".
            if (tier < 1 || tier > ShipRankLabelsTr.Length)
                return $"Rütbe {tier}";
            return ShipRankLabelsTr[tier - 1];
        }

        public static int ParseRankTier(string rankId)
        {
            if (string.IsNullOrEmpty(rankId)) return 0;
            // Reads the number after the last underscore, or the whole string if there is none:
            // "rank_12" gives 12, "7" gives 7, while "rank_" or "rank_x" give 0.
            int u = rankId.LastIndexOf('_');
            string tail = u >= 0 ? rankId[(u + 1)..] : rankId;
            return int.TryParse(tail, out int t) ? t : 0;
        }

        /// <summary>
        /// Only lays the breakdown out: the last line prints the caller's score beside the sum×Lv/5
        /// expression without computing it. Example: tp 1000, ep 350, sp 2 give A 100.000, B
        /// 10.000, C 140.000 and a sum of 250.000. Number formats follow the current culture.
        /// </summary>
        public static string FormatRutbeFormula(int tp, int ep, int sp, int lvl, int score)
        {
            double a = tp / 10.0;
            double b = ep / 35.0;
            double c = sp * 70.0;
            double sum = a + b + c;
            return $"A = TP({tp:N0}) / 10 = {a:F3}\n" +
                   $"B = EP({ep:N0}) / 35 = {b:F3}\n" +
                   $"C = SP({sp:N0}) × 70 = {c:F3}\n" +
                   $"A+B+C = {sum:F3}\n" +
                   $"{SeaI18n.T("ranking_rutbe_score_label")} = {sum:F3}×Lv{lvl}/5 = {score:N0}";
        }

        public static string MarketCategoryLabel(string catId)
        {
            // The first matching id wins; an id not in the table comes back unchanged.
            foreach (var e in MarketCategoryIds)
                if (e.id == catId) return SeaI18n.T(e.key);
            return catId;
        }

        public static bool ItemMatchesMarketCategory(Dictionary<string, object> item, string category)
        {
            // A null item or an empty category matches every item.
            if (item == null || string.IsNullOrEmpty(category)) return true;
            string cat = GetStr(item, "category");
            string typ = GetStr(item, "type");
            if (category == "ship")
                return typ == "ship" || cat == "ship";
            // Needs type "crew" plus one of three categories: {type "crew", category "war_crew"}
            // passes here, while {type "ship", category "premium"} passes the ship filter above
            // through its type alone.
            if (category == "crew_team")
                return typ == "crew" && (cat is "crew_team" or "loyal_crew" or "war_crew");
            if (category == "vip_membership")
                return cat == "vip_membership";
            // Any other filter, including ids missing from MarketCategoryIds, is an exact match on
            // the category field, where a missing field reads as the empty string.
            return cat == category;
        }

        public static string GuildTabLabel(string tab) => tab switch
        {
            "overview" => SeaI18n.T("guild_tab_overview"),
            "members" => SeaI18n.T("guild_tab_members"),
            "applications" => SeaI18n.T("guild_tab_applications"),
            "treasury" => SeaI18n.T("guild_tab_treasury"),
            "islands" => SeaI18n.T("guild_tab_islands"),
            "relations" => SeaI18n.T("guild_tab_relations"),
            _ => tab
        };

        public static string SettingsTabLabel(string tab) => tab switch
        {
            "controls" => SeaI18n.T("settings_tab_controls"),
            "graphics" => SeaI18n.T("settings_tab_graphics"),
            "sound" => SeaI18n.T("settings_tab_sound"),
            _ => tab
        };

        public static string ParseEmblemIdFromUrl(string avatarUrl)
        {
            if (string.IsNullOrEmpty(avatarUrl)) return "";
            int u = avatarUrl.LastIndexOf('/');
            // Keeps the text after the last slash and strips ".svg" in any letter case:
            // ".../emblems/anchor.SVG" gives "anchor", but "anchor.png" is returned unchanged.
            string file = u >= 0 ? avatarUrl[(u + 1)..] : avatarUrl;
            if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                file = file[..^4];
            return file;
        }

        public static string FormatGuildFoundedDate(string iso)
        {
            // Under ten characters shows "-". Parsing follows the current culture, and a string
            // carrying a UTC or offset marker is converted to local time first, so the shown day
            // can differ from the written one; an unparseable string falls back to its first ten
            // characters.
            if (string.IsNullOrEmpty(iso) || iso.Length < 10) return "-";
            if (DateTime.TryParse(iso, out var d))
                return d.ToString("dd.MM.yyyy");
            return iso.Length >= 10 ? iso[..10] : iso;
        }

        /// <summary>Ada sayısı ve savaş galibiyetlerine göre lonca bonus yüzdeleri.</summary>
        public static void GetGuildIslandBonuses(int islandCount, int warWins,
            out int goldPct, out int pearlPct, out int xpPct, out int towerPct)
        {
            // Islands clamp at 0 and war wins are halved by integer division; only the tower value
            // is capped, at 30. Example: 4 islands and 9 wins give gold 4, pearl 4, xp 8 and tower
            // min(30, 4 + 4) = 8.
            int n = Math.Max(0, islandCount);
            goldPct = n;
            pearlPct = n;
            xpPct = n * 2;
            towerPct = Math.Min(30, n + warWins / 2);
        }

        public static string EliteTabLabel(string tab) => tab switch
        {
            "account" => SeaI18n.T("elite_general_label"),
            "elite_skins" => SeaI18n.T("elite_ship_label"),
            "ship_depot" => SeaI18n.T("elite_depot_label"),
            "captain_skills" => SeaI18n.T("elite_captain_skills_label"),
            "inventory" => SeaI18n.T("elite_inventory_label"),
            _ => tab
        };

        public static string MarketTabLabel(string tab) => tab switch
        {
            "items" => SeaI18n.T("market_tab_items"),
            "auction" => SeaI18n.T("market_tab_auction"),
            "blackmarket" => SeaI18n.T("market_tab_blackmarket"),
            _ => tab
        };

        /// <summary>
        /// A null status falls to the default arm and comes back as null.
        /// </summary>
        public static string QuestStatusLabel(string status) => status switch
        {
            "locked" => SeaI18n.T("quest_status_locked"),
            "not_started" => SeaI18n.T("quest_status_not_started"),
            "active" => SeaI18n.T("quest_status_active"),
            "completed" => SeaI18n.T("quest_status_completed"),
            "claimed" => SeaI18n.T("quest_status_claimed"),
            _ => status
        };

        /// <summary>
        /// Only positive amounts appear, in gold, pearl, XP order joined by " · ": gold 1500 and xp
        /// 20 give "1,500G · 20 XP" under an English culture; with none positive the result is an
        /// empty string.
        /// </summary>
        public static string FormatQuestReward(Dictionary<string, object> reward)
        {
            if (reward == null) return "";
            int gold = GetInt(reward, "gold");
            int pearls = GetInt(reward, "pearls");
            int xp = GetInt(reward, "xp");
            var parts = new List<string>();
            if (gold > 0) parts.Add($"{gold:N0}G");
            if (pearls > 0) parts.Add($"{pearls:N0}İ");
            if (xp > 0) parts.Add($"{xp:N0} XP");
            return parts.Count > 0 ? string.Join(" · ", parts) : "";
        }

        private static int GetInt(Dictionary<string, object> m, string key)
        {
            if (m == null || !m.TryGetValue(key, out var o) || o == null) return 0;
            // Accepts boxed integers, floating values and integer strings, rounding fractions to
            // the nearest integer; overflow and non-numeric values are swallowed and read as 0, as
            // are missing or null entries.
            try { return Convert.ToInt32(o); } catch { return 0; }
        }

        private static string GetStr(Dictionary<string, object> m, string key)
        {
            if (m == null || !m.TryGetValue(key, out var o) || o == null) return "";
            // Any non-null value goes through ToString, so a numeric field compares by its text.
            return o.ToString();
        }
    }
}
