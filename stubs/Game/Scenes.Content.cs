// Stand-in of parts of the game's scene "WilIsland" (Assembly-CSharp), written from the mod's callers in src/: the Kiln's
// lava post switcher the mod measures a placed Kiln from, the beach's luggage, a raven on its perch in the Roots, a
// swinging axe in the Gloom's temple and the level's ReconnectHandler. No art: empty GameObjects with the game's
// components.
using Peak.Island;
using UnityEngine;

internal static partial class StandInScenes
{
    private static void BuildContent(Transform mapRoot)
    {
        // The Kiln's lava post switcher, where the mod's table of the level has it (FinalAscentSolo KilnAnchor).
        Place("LavaPostSwitcher", mapRoot.Find("Biome_4/Caldera/Volcano/Volcano_Segment"), new Vector3(0f, 859f, 2005.7f));

        // Luggage along the beach, each spawning from the Shore's item pool at its spots.
        Transform beach = mapRoot.Find("Biome_1/Beach/Beach_Segment");
        string[] kinds = { "LuggageSmall", "LuggageBig", "LuggageSmall" };
        for (int i = 0; i < kinds.Length; i++)
        {
            GameObject luggage = Object.Instantiate(Resources.Load<GameObject>("0_Items/" + kinds[i]), new Vector3(i * 8f - 8f, 2f, 35f), Quaternion.identity, beach);
            luggage.name = kinds[i];
            luggage.GetComponent<Luggage>().spawnPool = SpawnPool.Beach;
            View(luggage);
        }

        // A raven waiting on its perch among the redwoods, with its animator.
        Transform roots = mapRoot.Find("Biome_2/Roots/Roots Segment");
        RavenPerch perch = Place("RavenPerch", roots, roots.position + new Vector3(10f, 20f, 40f)).AddComponent<RavenPerch>();
        GameObject raven = Place("Raven", perch.transform, perch.transform.position);
        View(raven);
        Place("Model", raven.transform, raven.transform.position).AddComponent<Animator>();
        perch.currentRaven = raven.AddComponent<VoiceThief>();

        // A swinging axe of the Gloom's temple, its blade a body hung on a joint.
        Transform temple = mapRoot.Find("Biome_4/Gloom/Temple_Segment");
        GameObject axe = Place("SwingingAxe", temple, temple.position + new Vector3(0f, 20f, 30f));
        View(axe);
        axe.AddComponent<SwingingAxe>().rb = axe.AddComponent<Rigidbody>();
        axe.AddComponent<ConfigurableJoint>();

        // The level's keeper of the players' reconnect data.
        Place("ReconnectHandler", null, Vector3.zero).AddComponent<ReconnectHandler>();
    }
}
