// Stand-in of the game's screens in the stand-in scenes (Assembly-CSharp), written from the mod's callers in src/: the
// boarding pass's Customize window, and the HUD's parts the mod hangs on (the stamina bar's full bar, the rising
// banners, the end screen with its card and a row for each scout, the pause menu with its Accolades page, the names
// over the players). No art: plain rects, buttons, images and texts.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static partial class StandInScenes
{
    // A UI object: a RectTransform under its parent.
    private static GameObject Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    // A UI object with its text.
    private static TextMeshProUGUI Text(string name, Transform parent)
    {
        return Ui(name, parent).AddComponent<TextMeshProUGUI>();
    }

    // The pass's Customize window, closed, with its Mini Run button and options.
    private static CustomOptionsWindow CustomOptions(BoardingPass pass)
    {
        CustomOptionsWindow window = Ui("CustomOptionsWindow", null).AddComponent<CustomOptionsWindow>();
        window.boardingPass = pass;
        window.miniRunButton = Ui("MiniRun", window.transform).AddComponent<Button>();
        window.miniRunOptions = Ui("MiniRunOptions", window.transform);
        window.gameObject.SetActive(false);
        return window;
    }

    private static void Hud(GUIManager gui)
    {
        Transform hud = gui.hudCanvas.transform;
        gui.bar.fullBar = (RectTransform)Ui("FullBar", gui.bar.transform).transform;
        // The rising banners, inactive until their weather comes.
        gui.fogRises = Text("TheFogRises", hud).gameObject;
        gui.fogRises.SetActive(false);
        gui.lavaRises = Text("TheLavaRises", hud).gameObject;
        gui.lavaRises.SetActive(false);

        // The end screen, closed, with its card in the middle of the screen.
        GameObject end = Ui("EndScreen", hud);
        end.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        gui.endScreen = end.AddComponent<EndScreen>();
        Transform panel = Ui("Panel", end.transform).transform;
        ((RectTransform)Ui("BG", panel).transform).sizeDelta = new Vector2(800f, 600f);
        // The card's rows, one for each seat, each with its scout's name.
        gui.endScreen.scoutWindows = new EndScreenScoutWindow[4];
        for (int i = 0; i < gui.endScreen.scoutWindows.Length; i++)
        {
            EndScreenScoutWindow row = Ui("ScoutWindow", panel).AddComponent<EndScreenScoutWindow>();
            row.scoutName = Text("ScoutName", row.transform);
            gui.endScreen.scoutWindows[i] = row;
        }
        end.SetActive(false);

        // The pause menu, closed, with its Accolades page: the badge board (a slot for each of the game's badges), its
        // banner with the scout's title, and the page's Back button.
        GameObject pause = Ui("PauseMenu", hud);
        pause.AddComponent<PauseMenuHandler>();
        GameObject page = Ui("Accolades", pause.transform);
        PauseBadgesMenu menu = Ui("Badges", page.transform).AddComponent<PauseBadgesMenu>();
        menu.scoutTitleText = Text("ScoutTitle", Ui("Banner", menu.transform).AddComponent<Image>().transform);
        menu.peaksSummitedText = Text("PeaksSummited", menu.transform);
        menu.badgeSashImage = Ui("Sash", menu.transform).AddComponent<Image>();
        Transform board = Ui("BadgeManager", menu.transform).AddComponent<BadgeManager>().transform;
        for (int i = 1; i < System.Enum.GetValues(typeof(ACHIEVEMENTTYPE)).Length; i++)
        {
            Ui("Badge", board).AddComponent<BadgeUI>();
        }
        Button back = Ui("Back", page.transform).AddComponent<Button>();
        Text("Label", back.transform).text = "Back";
        page.AddComponent<PauseMenuAccoladesPage>().backButton = back;
        pause.SetActive(false);
        Set(gui, "pauseMenu", pause);

        // The names over the players, a row for each seat, shown when the player is looked at.
        UIPlayerNames names = Ui("PlayerNames", hud).AddComponent<UIPlayerNames>();
        names.playerNameText = new PlayerName[4];
        for (int i = 0; i < names.playerNameText.Length; i++)
        {
            PlayerName row = Ui("PlayerName", names.transform).AddComponent<PlayerName>();
            row.text = row.gameObject.AddComponent<TextMeshProUGUI>();
            row.gameObject.SetActive(false);
            names.playerNameText[i] = row;
        }
    }
}
