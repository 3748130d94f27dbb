// Stand-in of the game's item sync and sound parts, and small marker types (Assembly-CSharp), written from the mod's callers in src/.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

// The sounds of handling items.
public class ItemAudioManager : MonoBehaviour
{
    public AudioSource throwCharge;
}

// The sound an item makes when it hits something.
public class ItemImpactSFX : MonoBehaviour
{
    public SFX_Instance[] impact = new SFX_Instance[0];
    public float velMult = 1f;
}

// Switches far items and optimizers off, a few per frame.
public class ItemOptimizationManager : MonoBehaviour
{
    private static List<GenericOptimizer> GENERIC_LIST = new List<GenericOptimizer>();
    private static List<Item> ITEM_DATA_LIST = new List<Item>();
    public int passes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        passes++;
    }
}

// Sends an item's rigidbody to the others while it moves (or is forced to).
public class ItemPhysicsSyncer : MonoBehaviourPun
{
    private bool shouldSync = true;
    private int forceSyncFrames;
    public int sent;

    public void ForceSyncForFrames(int frames)
    {
        forceSyncFrames = Mathf.Max(forceSyncFrames, frames);
    }

    private bool ShouldSendData()
    {
        return shouldSync || forceSyncFrames > 0;
    }

    private void FixedUpdate()
    {
        if (!ShouldSendData())
        {
            return;
        }
        if (forceSyncFrames > 0)
        {
            forceSyncFrames--;
        }
        sent++;
    }
}

// Sends an item's scale to the others and applies it.
public class ItemScaleSyncer : ItemComponent
{
    private bool _applyDirectlyToMeshAndCollider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyScale(float scale)
    {
        transform.localScale = Vector3.one * scale;
    }
}

// The jetpack item.
public class Jetpack : ItemComponent
{
}

// The tides of a lava lake.
public class LavaTides : MonoBehaviour
{
}

// An editor-only gizmo.
public class LazyGizmo : MonoBehaviour
{
}

// The vine grown by a magic bean.
public class MagicBeanVine : MonoBehaviourPun
{
}

// The magic bugle item.
public class MagicBugle : ItemComponent
{
}
