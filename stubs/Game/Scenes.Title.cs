// Stand-in of the game's scene "Title" (Assembly-CSharp): the main menu (the mod asks its online question from its
// Start, FinalAscentOnlineWindow) and its main page with the Continue button, written from the mod's callers in src/
// (FinalAscentOnlineWindow, FinalAscentContinue). No art: a plain button.
using UnityEngine;
using UnityEngine.UI;

internal static partial class StandInScenes
{
    private static void BuildTitle()
    {
        Ui("MainMenu", null).AddComponent<MainMenu>();
        GameObject page = Ui("MainMenuMainPage", null);
        Set(page.AddComponent<MainMenuMainPage>(), "m_continueButton", Ui("Continue", page.transform).AddComponent<Button>());
    }
}
