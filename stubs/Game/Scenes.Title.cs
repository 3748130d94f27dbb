// Stand-in of the game's scene "Title" (Assembly-CSharp): the main menu's page with its Continue button, written from
// the mod's callers in src/ (FinalAscentContinue). No art: a plain button.
using UnityEngine;
using UnityEngine.UI;

internal static partial class StandInScenes
{
    private static void BuildTitle()
    {
        GameObject page = Ui("MainMenuMainPage", null);
        Set(page.AddComponent<MainMenuMainPage>(), "m_continueButton", Ui("Continue", page.transform).AddComponent<Button>());
    }
}
