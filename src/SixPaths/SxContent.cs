/*
 * Holds the table of Six Paths combination moves and registers them when content loads. Each Spec
 * wraps a SelbezoContent.Spec with English, Chinese and Japanese descriptions and an Afoot flag.
 * AddTo hands every move spec to SelbezoContent.AddMoves and adds the descriptions to Loc. It then
 * appends the matching ability objects from NRContent.AbilityById to certain unit blueprints: some
 * get every move, others only the Afoot ones. Describe finds the English description by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR;
using NR.Hero;
using NR.Content;
using NR.Selbezo;

// Every Six Paths move, and the one routine that adds the twelve to a unit. A thirteenth touches one list.

namespace NR.SixPaths
{
    public static class SxContent
    {
        internal class Spec
        {
            /// <summary>
            /// A move entry has a shared SelbezoContent spec plus three description texts; Afoot
            /// marks moves the on-foot units also get.
            /// </summary>
            public NR.Selbezo.SelbezoContent.Spec Move;
            public string Desc, DescCh, DescJa;
            public bool Afoot;
        }

        /// <summary>
        /// Builds one entry; the icon argument becomes a path under "icons/ab_sx_", so "chibaku"
        /// gives "icons/ab_sx_chibaku".
        /// </summary>
        static Spec S(int id, string name, string ch, string ja, string icon, uint cost, Type t, bool afoot,
                      string desc, string descCh, string descJa)
        {
            return new Spec
            {
                Move = new SelbezoContent.Spec
                {
                    Name = name, Ch = ch, Ja = ja, Icon = "icons/ab_sx_" + icon, Id = id, Cost = cost, Behaviour = t,
                },
                Desc = desc, DescCh = descCh, DescJa = descJa, Afoot = afoot,
            };
        }

        /// <summary>
        /// Ids run 500 to 511; eight entries are marked Afoot: 500, 503 to 506 and 508 to 510.
        /// </summary>
        internal static readonly Spec[] Specs = new[]
        {
            S(500, "Six Paths: Chibaku Tensei", "六道·地爆天星", "六道・地爆天星", "chibaku",      15000, typeof(SxChibakuMove),     true,
              "Both seal the strongest enemy with the sun and moon marks: the ground tears up into a rock moon round it and is hurled into the sky.",
              "两人以日之印与月之印封印最强的敌人：大地撕裂成岩石之月将它裹住，抛向天空。",
              "二人が太陽と月の印で最強の敵を封印する：大地が裂けて岩の月となり、天へ放たれる。"),
            S(501, "Scorch Release: Halo Hurricane Jet Black Arrow Style Zero", "灼遁·光轮疾风漆黑矢零式", "灼遁・光輪疾風漆黒矢零式", "scorch", 12000, typeof(SxScorchMove), false,
              "Kurama's ultra-big Rasenshuriken and the Susanoo's black-flame arrow merge into a pinwheel of black fire that ploughs through the enemy.",
              "九喇嘛的超大玉螺旋手里剑与须佐能乎的黑炎之箭合而为一，化作黑炎风车贯穿敌阵。",
              "九喇嘛の超大玉螺旋手裏剣と須佐能乎の黒炎の矢が合わさり、黒炎の風車となって敵陣を貫く。"),
            S(502, "Susanoo Kurama: Giant Slash", "须佐九喇嘛·巨斩", "須佐九喇嘛・大斬撃", "giant_slash", 12000, typeof(SxGiantSlashMove), false,
              "Sasuke's Susanoo armours Kurama and lends it its sword: one giant slash across the field.",
              "佐助的须佐能乎为九喇嘛披上铠甲并借出巨剑：横扫战场的一记巨斩。",
              "サスケの須佐能乎が九喇嘛に鎧と剣を与える：戦場を薙ぎ払う一太刀。"),
            S(503, "Rasengan and Chidori: Twin Strike", "螺旋丸·千鸟 双击", "螺旋丸・千鳥 双撃", "twin_strike", 6000, typeof(SxTwinStrikeMove), true,
              "They dash at one enemy from two sides and hit it together: wind and lightning explode.",
              "两人从两侧冲向同一个敌人同时命中：风与雷轰然爆炸。",
              "二人が両側から一人の敵へ突進し同時に撃つ：風と雷が炸裂する。"),
            S(504, "Blaze Release: Rasenshuriken", "炎遁·螺旋手里剑", "炎遁・螺旋手裏剣", "blaze", 7000, typeof(SxBlazeMove), true,
              "Selbezo throws a Rasenshuriken and Sasuke sets it alight with Amaterasu: a black-fire pinwheel crashes into the group.",
              "鸣人掷出螺旋手里剑，佐助以天照将它点燃：黑炎风车砸进敌群。",
              "ナルトの螺旋手裏剣にサスケが天照で火をつける：黒炎の風車が敵の群れに激突する。"),
            S(505, "Amenotejikara Setup", "天手力·诱敌", "天手力・誘い", "setup", 7000, typeof(SxSetupMove), true,
              "Sasuke swaps a far group of enemies to right in front of Selbezo, who hits them with a Truth-Seeking Ball Rasenshuriken.",
              "佐助把远处的一群敌人换到鸣人面前，鸣人用求道玉螺旋手里剑将他们击中。",
              "サスケが遠くの敵の群れをナルトの目の前へ入れ替え、ナルトが求道玉螺旋手裏剣を叩き込む。"),
            S(506, "Kirin Storm", "麒麟风暴", "麒麟の嵐", "kirin_storm", 10000, typeof(SxKirinStormMove), true,
              "Sasuke calls Kirin while Selbezo's wind Rasenshuriken spreads the storm: lightning strikes all over the field.",
              "佐助召唤麒麟，鸣人的风遁螺旋手里剑扩散风暴：雷电劈满整个战场。",
              "サスケが麒麟を呼び、ナルトの風の螺旋手裏剣が嵐を広げる：戦場一面に雷が落ちる。"),
            S(507, "Final Valley Barrage", "终结之谷齐射", "終末の谷の一斉射撃", "final_valley", 15000, typeof(SxFinalValleyMove), false,
              "Kurama's Tailed Beast Ball and Ixrora's Arrow are fired together at the enemy army: the biggest blast of all.",
              "九喇嘛的尾兽玉与因陀罗之矢同时射向敌军：最强的一击。",
              "九喇嘛の尾獣玉とインドラの矢を敵軍へ同時に放つ：最大の一撃。"),
            S(508, "Back to Back", "背靠背", "背中合わせ", "back_to_back", 5000, typeof(SxBackToBackMove), true,
              "Surrounded, they spin back to back: golden chakra arms and Chidori Current clear everything round them.",
              "被包围时两人背靠背旋转：金色查克拉之臂与千鸟流扫清四周。",
              "囲まれると背中合わせに回り、金色のチャクラの腕と千鳥流しが周りを一掃する。"),
            S(509, "Sun and Moon Cross Slash", "日月十字斩", "日月十字斬り", "cross_slash", 5000, typeof(SxCrossSlashMove), true,
              "Selbezo's staff and Sasuke's sword cross through one enemy, and the X bursts on it.",
              "鸣人的求道棒与佐助的剑交错贯穿一个敌人，X字随之炸裂。",
              "ナルトの棒とサスケの剣が一人の敵を交差して斬り抜け、X字が炸裂する。"),
            S(510, "Sky Juggle", "天空连击", "天空連撃", "sky_juggle", 6000, typeof(SxSkyJuggleMove), true,
              "Chakra arms hurl the enemies high into the air, Sasuke's lightning hits them up there, and they drop like stones.",
              "查克拉之臂把敌人高高抛起，佐助的雷电在空中将他们击中，随后他们如石头般坠落。",
              "チャクラの腕が敵を空高く放り投げ、サスケの雷が空中で射抜き、石のように落とす。"),
            S(511, "Twin Avatar Crash", "双灵兽重击", "双霊獣の激突", "avatar_crash", 9000, typeof(SxAvatarCrashMove), false,
              "Kurama's hammer fist and the Susanoo's sword come down on the same spot: the ground caves in.",
              "九喇嘛的重锤之拳与须佐能乎之剑同时砸向同一处：大地塌陷。",
              "九喇嘛の鉄槌と須佐能乎の剣が同じ場所に振り下ろされ、大地が陥没する。"),
        };

        /// <summary>
        /// Returns the English text only, or null for an id not in the table.
        /// </summary>
        public static string Describe(int id) { var s = Specs.FirstOrDefault(x => x.Move.Id == id); return s == null ? null : s.Desc; }

        public static void AddTo(List<UnitBlueprint> units, GameObject moveTemplate)
        {
            // A null unit list or a missing template registers nothing, not even the descriptions.
            if (units == null || !moveTemplate) return;

            var icon = SelbezoContent.Icon("icons/unit_selbezo_sp.png", "icons/unit_selbezo.png");
            // Registration goes through the shared SelbezoContent routine with the "sx" prefix and
            // the Selbezo unit icon, so these moves are built like the other Selbezo moves.
            SelbezoContent.AddMoves(Specs.Select(s => s.Move), moveTemplate, "sx", icon);

            foreach (var s in Specs) Loc.Add(s.Desc, s.DescCh, s.DescJa);

            // duo holds all twelve ids; kage holds only the eight Afoot ids.
            var duo = Specs.Select(s => s.Move.Id).ToArray();
            var kage = Specs.Where(s => s.Afoot).Select(s => s.Move.Id).ToArray();

            int set = 0;
            foreach (var u in units)
            {
                // Blueprints that are missing or have no entity are passed over.
                if (!u || u.Entity == null) continue;
                var guid = u.Entity.GUID;
                // Blueprints matching DB.Id(410) or DB.Id(460) get every move, and those matching
                // DB.Id(411) or DB.Id(461) get the Afoot set; any other blueprint gets nothing.
                var add = guid == DB.Id(410) || guid == DB.Id(460) ? duo
                        : guid == DB.Id(411) || guid == DB.Id(461) ? kage : null;
                if (add == null) continue;

                // Ids with no registered ability in NRContent.AbilityById are dropped without a
                // message.
                var specs = add
                    .Where(id => NRContent.AbilityById.ContainsKey(id))
                    .Select(id => NRContent.AbilityById[id]);
                // Appends to the existing children, treating a null array as empty; each call
                // appends again.
                u.objectsToSpawnAsChildren = (u.objectsToSpawnAsChildren ?? new GameObject[0]).Concat(specs).ToArray();
                // Counts every matched blueprint, even when no ability was found for it.
                set++;
            }
            // Reports the move count, the number of blueprints changed and whether the combo
            // setting is on; the setting does not affect what is added.
            NRPlugin.Log.LogInfo("Six Paths combinations: " + Specs.Length + " moves on " + set + " units, setting "
                + (NRPlugin.CombosOn ? "on" : "off"));
        }
    }
}
