using System;
using System.Collections;
using HarmonyLib;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalbeTor
{
    /// <summary>
    /// A gentle note in the game's own modal style pointing at the Discord
    /// server. It never touches the mod's settings, shows at most once per
    /// session, waits for the title screen to settle and for any other mod
    /// window to close, and stops asking if the player opens the server or
    /// picks "Don't show again".
    /// </summary>
    public class DiscordNote : MonoBehaviour
    {
        public const string Url = "https://chat.example/invite";

        private const string HidePref = "nornevex.discord.hide";
        private const string NextPref = "nornevex.discord.next"; // UTC "later" time
        private const string Marker = "Nornevex_DiscordNote_Shown";

        private static DiscordNote inst;
        private Func<bool> ready;
        private Func<Localizer.Language> language;

        /// <summary>One controller per mod process; every mod may call it.</summary>
        public static void Begin(Func<bool> isReady, Func<Localizer.Language> getLanguage)
        {
            // There is one controller per process. The first caller's delegates win, and later
            // calls are ignored.
            if (inst)
            {
                return;
            }
            GameObject owner = new GameObject("Nornevex_DiscordNote_Controller");
            DontDestroyOnLoad(owner);
            inst = owner.AddComponent<DiscordNote>();
            inst.ready = isReady;
            inst.language = getLanguage;
        }

        private static bool OnMenu
        {
            get { return SceneManager.GetSceneByName("MainMenu").isLoaded; }
        }

        private string Say(string en, string zh, string ja)
        {
            Localizer.Language lang = language();
            if (lang == Localizer.Language.Japanese)
            {
                return ja;
            }
            if (lang == Localizer.Language.Chinese)
            {
                return zh;
            }
            return en;
        }

        /// <summary>The game's own modal panel.</summary>
        private static ModalPanel Panel()
        {
            try
            {
                // Any exception from the service locator counts as no panel yet, and the caller
                // keeps polling.
                return ServiceLocator.GetService<ModalPanel>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Whether this install should be shown the note right now.</summary>
        private static bool Due()
        {
            try
            {
                if (PlayerPrefs.GetInt(HidePref, 0) != 0)
                {
                    return false;          // Player picked "Don't show this again".
                }
                long until;
                // The time for Later is stored as UTC ticks in text form. Text that won't parse is
                // ignored, and the note is treated as due.
                if (long.TryParse(PlayerPrefs.GetString(NextPref, "0"), out until))
                {
                    if (DateTime.UtcNow.Ticks < until)
                    {
                        return false;      // Picked "Maybe later" recently.
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// True while some other screen is up that the note must never cover:
        /// the optional support card, or any ask window. The note yields to
        /// all of them and waits, rather than stacking on top.
        /// </summary>
        private static bool OtherUiUp(ModalPanel p, bool askingToo)
        {
            if (GameObject.Find("Nornevex_SponsorPrompt_Canvas")
                || GameObject.Find("JJK_FirstRunCanvas"))
            {
                return true;
            }
            // The game's own popups block the note only while askingToo is true. Mod windows found
            // by name always block it.
            return askingToo && p && p.IsPopupOpen;
        }

        private IEnumerator Start()
        {
            while (!ready())
            {
                yield return null;
            }
            while (!OnMenu)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            ModalPanel panel = null;
            while (true)
            {
                if (!OnMenu)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    continue;
                }
                panel = null;
                float t0 = Time.realtimeSinceStartup;
                while (OnMenu)
                {
                    panel = panel = Panel();
                    // The search for the game's modal panel is given up after 90 seconds of real
                    // time. The loop then restarts from the title check.
                    if (panel != null || Time.realtimeSinceStartup - t0 >= 90f)
                    {
                        break;
                    }
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                if (OnMenu != true || panel == null)
                {
                    continue;
                }
                // The eight-second pause lets the title screen finish its own openings before the
                // note looks for a clear moment.
                yield return new WaitForSecondsRealtime(8f);
                // Clear: no ask window, and no other mod blocked.
                float clear = 0f;
                float asked = 0f;
                // Two unbroken seconds with nothing blocking are needed. Any block resets the
                // count to zero.
                while (clear < 2f && OnMenu)
                {
                    asked += Time.unscaledDeltaTime;
                    // For the first 20 seconds, an open game popup resets the clear timer. After
                    // that only mod windows count, so a popup that stays open cannot hold the note
                    // off forever.
                    bool blocked = OtherUiUp(panel, asked < 20f);
                    if (blocked)
                    {
                        clear = 0f;
                    }
                    else
                    {
                        clear += Time.unscaledDeltaTime;
                    }
                    yield return null;
                }
                if (OnMenu)
                {
                    break;
                }
            }
            // Being due is checked only after the wait, so a choice made in another mod's copy of
            // this note during the wait is still respected.
            if (!Due() || GameObject.Find(Marker))
            {
                yield break;
            }
            DontDestroyOnLoad(new GameObject(Marker));
            Show(panel, true);
        }

        /// <summary>The game's choice card, in all three mod languages.</summary>
        private void Show(ModalPanel panel, bool save)
        {
            panel.Choice(
                Say("Hey, thanks for playing!", "嘿，谢谢你来玩！", "遊んでくれてありがとう！"),
                Say("Quick heads up: a big new update is coming soon to Anime Mods, the one that has this mod and the others all in one place. I've got some new stuff in there that I'm pretty hyped about, and I'm sharing sneak peeks and early looks on my Discord first. Come hang out, tell me what you want to see next, and be the first to know when it drops. Want to open it now?",
                    "给你一个小消息：Anime Mods 很快会有一次大更新，它把这个模组和其他几个都放在了一起。里面有一些新东西，我自己也很期待，抢先预览会先发在我的 Discord。来坐坐，告诉我你想看到什么，更新一出就能第一时间知道。现在要打开吗？",
                    "お知らせです。Anime Modsに近々大きなアップデートが来ます。このMODやほかのMODが1つにまとまっているものです。自分でもワクワクしている新要素があって、先行情報はまずDiscordで公開します。次に何が見たいか教えてください。公開されるタイミングもいち早く分かります。今すぐ開きますか？"),
                delegate
                {
                    // save gates every write. With save false, the card is shown with no lasting
                    // effect.
                    if (save)
                    {
                        PlayerPrefs.SetInt(HidePref, 1);
                        PlayerPrefs.Save();
                        Application.OpenURL(Url);
                    }
                },
                delegate
                {
                    if (save)
                    {
                        Later();
                    }
                },
                delegate
                {
                    // Dismissing saves the same hide flag as opening Discord, but opens no link.
                    if (save)
                    {
                        PlayerPrefs.SetInt(HidePref, 1);
                        PlayerPrefs.Save();
                    }
                },
                Say("Open Discord", "打开 Discord", "Discordを開く"),
                Say("Maybe later", "以后再说", "あとで"),
                Say("Don't show again", "不再提示", "今後表示しない"),
                false, false, new string[0]);
        }

        private static void Later()
        {
            try
            {
                // Later hides the note for three days. For example, a choice at a given UTC time
                // stores that time plus 3 days as ticks, which Due compares against UtcNow.
                PlayerPrefs.SetString(NextPref, DateTime.UtcNow.AddDays(3).Ticks.ToString());
                PlayerPrefs.Save();
            }
            catch
            {
            }
        }
    }
}
