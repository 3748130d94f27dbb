// FinalAscentPearl: the pearl item's helpers (recognise, spawn, burst, sheen shell), written from the
// callers in FinalAscentPearl.cs and FinalAscentShoreending.cs.
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentPearl
    {
        // The vanilla item a pearl is made from (guess: a small round cookable item of the base game).
        internal const string BaseItem = "Coconut";
        internal const string PearlName = "TFA_Pearl";
        private const float PearlSize = 0.18f;   // the model's diameter, in units (guess)

        internal static bool Is(Item item)
        {
            return item != null && (item.GetComponent<FinalAscentPearlItem>() != null
                || FinalAscentNames.Plain(item.gameObject.name) == PearlName);
        }

        // Spawns a pearl at pos as a room item (room: owned by the room, so it stays when its spawner
        // leaves); null when the base item cannot be made.
        internal static GameObject Spawn(Vector3 pos, bool room)
        {
            GameObject made = room
                ? PhotonNetwork.InstantiateItemRoom(BaseItem, pos, Quaternion.identity, true)
                : PhotonNetwork.Instantiate("0_Items/" + BaseItem, pos, Quaternion.identity);
            if (made == null) return null;
            made.name = PearlName;
            if (made.transform.Find("FA_PearlModel") == null)
            {
                GameObject model = new GameObject("FA_PearlModel");
                model.transform.SetParent(made.transform, false);
                model.transform.localScale = Vector3.one * PearlSize;
            }
            if (made.GetComponent<FinalAscentPearlItem>() == null) made.AddComponent<FinalAscentPearlItem>();
            Plugin.Log.LogInfo("[FinalAscent] Pearl: spawned at " + pos + ".");
            return made;
        }

        // A cooked pearl bursts: the item is removed by its owner.
        internal static void Burst(Item pearl)
        {
            if (pearl == null) return;
            Plugin.Log.LogInfo("[FinalAscent] Pearl: burst.");
            PhotonView view = pearl.GetComponent<PhotonView>();
            if (view == null || view.IsMine) PhotonNetwork.Destroy(pearl.gameObject);
        }

        // The sheen shell on a pearl model: a child mesh a little larger than the model's, with its own
        // vertex colours; null without a model or mesh.
        internal static MeshFilter SheenShell(Transform model)
        {
            if (model == null) return null;
            Transform old = model.Find("FA_PearlSheen");
            if (old != null) return old.GetComponent<MeshFilter>();
            MeshFilter source = model.GetComponent<MeshFilter>();
            if (source == null || source.sharedMesh == null) return null;
            GameObject shell = new GameObject("FA_PearlSheen");
            shell.transform.SetParent(model, false);
            shell.transform.localScale = Vector3.one * 1.02f;
            MeshFilter filter = shell.AddComponent<MeshFilter>();
            filter.sharedMesh = Object.Instantiate(source.sharedMesh);
            MeshRenderer look = shell.AddComponent<MeshRenderer>();
            MeshRenderer from = model.GetComponent<MeshRenderer>();
            if (from != null) look.sharedMaterial = from.sharedMaterial;
            return filter;
        }

        // Paints the shell's vertex colours: white where the light's mirror image off the surface meets
        // the eye (a Phong highlight of power 24), clear elsewhere.
        internal static void SheenPaint(MeshFilter shell, Vector3 eye, Vector3 toward, Color[] colors)
        {
            Mesh mesh = shell != null ? shell.sharedMesh : null;
            if (mesh == null || colors == null) return;
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Transform t = shell.transform;
            for (int i = 0; i < colors.Length && i < verts.Length && i < normals.Length; i++)
            {
                Vector3 at = t.TransformPoint(verts[i]);
                Vector3 n = t.TransformDirection(normals[i]).normalized;
                Vector3 view = (eye - at).normalized;
                Vector3 mirror = Vector3.Reflect(-toward, n);
                float glint = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(mirror, view)), 24f);
                colors[i] = new Color(1f, 1f, 1f, glint);
            }
            mesh.colors = colors;
        }
    }
}
