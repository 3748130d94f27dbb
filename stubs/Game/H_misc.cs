// Stand-in of small game types H..I (Assembly-CSharp), written from the mod's callers in src/.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

public class HandVisual : MonoBehaviour
{
}

// A terrain mesh made from a height grid: one vertex per height (rows along z, columns along x, a cell apart,
// centred on the object when center is set), two triangles per cell facing up, laid into its MeshFilter.
public class HeightmapMesh : MonoBehaviour
{
    public float cellSize = 1f;
    public bool center;
    public float[,] lastHeights;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(float[,] heights)
    {
        lastHeights = heights;
        int rows = heights.GetLength(0), cols = heights.GetLength(1);
        Vector3 corner = center ? new Vector3(-(cols - 1) * cellSize * 0.5f, 0f, -(rows - 1) * cellSize * 0.5f) : Vector3.zero;
        var vertices = new Vector3[rows * cols];
        var triangles = new List<int>();
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                vertices[row * cols + col] = corner + new Vector3(col * cellSize, heights[row, col], row * cellSize);
                if (row > 0 && col > 0)
                {
                    int a = (row - 1) * cols + col - 1, b = a + 1, c = a + cols, d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            }
        }
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null)
        {
            return;
        }
        var mesh = new Mesh { name = name, vertices = vertices, triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        filter.sharedMesh = mesh;
    }
}

// The parts of a character's body that are hidden for the local camera.
public class HideTheBody : MonoBehaviour
{
    public Renderer body;
    public Renderer headRend;
    public Renderer sash;
    public Renderer medal;
    public Renderer[] costumes = new Renderer[0];
    public Transform face;
    public CustomizationRefs refs;
}

// The sun of the mesa biome: its shade ray hits what is above the local character.
public class HotSun : MonoBehaviour
{
    public float amount = 0.05f;
    public float rate = 1f;
    public bool inShade;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        Vector3 at = local.Center;
        RaycastHit hit = HelperFunctions.LineCheck(at, at + transform.forward * -1000f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        inShade = hit.collider != null;
    }
}

public interface IGenConfigStep
{
    void RunStep();
}

public interface ISpawner
{
    List<PhotonView> TrySpawnItems();
}

// What the local player looks at and holds interact on.
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public float area = 0.5f;
    public float distance = 4f;
    public IInteractible currentHovered;
    public IInteractible currentHeldInteractible;
    public float currentInteractableHeldTime;

    public void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestItemsStuckToMe(out IInteractible interactableResult)
    {
        interactableResult = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoInteractableRaycasts(out IInteractible interactableResult, float overrideDistance = -1f)
    {
        interactableResult = null;
    }
}

// A thing that fades in when a player looks at it from close.
public class IsLookedAt : MonoBehaviour
{
    public float visibleDistance = 10f;
    public bool isLookedAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        isLookedAt = MainCamera.instance != null
            && Vector3.Distance(MainCamera.instance.transform.position, transform.position) < visibleDistance;
    }
}
