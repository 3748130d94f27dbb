// Stand-in of the game's LightVolume (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Peak;
using Unity.Mathematics;
using UnityEngine;
using System.Runtime.CompilerServices;

// The baked light of a level: a 3D grid of light values, sampled on the CPU.
public class LightVolume : MonoBehaviour
{
    // One light as the compute bake reads it (13 floats).
    [StructLayout(LayoutKind.Sequential)]
    private struct GpuLight
    {
        public Vector3 Position;
        public float ConeSize;
        public Vector3 Direction;
        public float Radius;
        public Vector3 Color;
        public float Falloff;
        public float ConeFalloff;
    }

    private static LightVolume instance;
    private static Action disposeAction;

    public CompressableLightMap lightMapData;
    public uint3 gridRes;
    public Vector3 gridCenter;
    public Vector3 gridOffset;
    public Vector3 size = new Vector3(100f, 100f, 100f);
    public float raySpacing = 2f;
    public int rayCount = 32;
    public int blurRadius = 1;
    public LayerMask occluderMask;
    public Color skyColor = Color.white;
    public float brightness = 1f;
    public float ambienceStrength = 1f;
    public float ambienceMin;
    public FilterMode filterModeRT = FilterMode.Bilinear;
    public GameObject sceneParent;
    public int bakes;

    public static LightVolume Instance()
    {
        if (instance == null)
        {
            instance = UnityEngine.Object.FindAnyObjectByType<LightVolume>();
        }
        return instance;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        disposeAction?.Invoke();
        disposeAction = null;
    }

    // The grid size from the bounds and the ray spacing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSize()
    {
        Bounds total = GetTotalBounds();
        size = total.size;
        gridCenter = total.center;
        gridOffset = total.min;
        float spacing = Mathf.Max(0.01f, raySpacing);
        gridRes = new uint3((uint)Mathf.Max(1, Mathf.CeilToInt(size.x / spacing)), (uint)Mathf.Max(1, Mathf.CeilToInt(size.y / spacing)), (uint)Mathf.Max(1, Mathf.CeilToInt(size.z / spacing)));
    }

    // The bounds of every valid renderer under the scene parent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Bounds GetTotalBounds()
    {
        bool any = false;
        Bounds total = new Bounds(transform.position, Vector3.zero);
        IterateRenderers(renderer =>
        {
            if (!any)
            {
                total = renderer.bounds;
                any = true;
            }
            else
            {
                total.Encapsulate(renderer.bounds);
            }
        });
        return total;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IterateRenderers(Action<MeshRenderer> action)
    {
        GameObject root = sceneParent != null ? sceneParent : gameObject;
        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
        {
            if (CheckRendererValid(renderer))
            {
                action(renderer);
            }
        }
    }

    private bool CheckRendererValid(MeshRenderer renderer)
    {
        return renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy;
    }

    // The lights of the scene, as a buffer for the bake; the count is returned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int BuildLights(ref ComputeBuffer lightBuffer)
    {
        Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        // This stub builds no buffer. lightBuffer is always left null, and only the scene's light
        // count is returned.
        lightBuffer = null;
        return lights.Length;
    }

    private void SetShaderVars()
    {
        Shader.SetGlobalVector("_LightVolumeOffset", gridOffset);
        Shader.SetGlobalFloat("_Brightness", brightness);
        Shader.SetGlobalFloat("_AmbienceStrength", ambienceStrength);
        Shader.SetGlobalFloat("_AmbienceMin", ambienceMin);
    }

    // A bake in passes of at most 3,000,000 voxels.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task RunBake()
    {
        SetSize();
        ComputeBuffer lights = null;
        int count = BuildLights(ref lights);
        long voxels = (long)gridRes.x * gridRes.y * gridRes.z;
        int perPass = 3000000;
        long passes = (voxels + perPass - 1) / perPass;
        // Each pass here only yields a frame, and no voxel is computed. For example, 200×200×100 =
        // 4,000,000 voxels gives 2 passes, yet lightMapData stays as it was.
        for (long pass = 0; pass < passes; pass++)
        {
            await Task.Yield();
        }
        SetShaderVars();
        bakes++;
    }

    public Awaitable Bake(bool clearFirst)
    {
        AwaitableCompletionSource done = new AwaitableCompletionSource();
        RunBake().ContinueWith(task =>
        {
            if (task.Exception != null)
            {
                done.SetException(task.Exception.InnerException);
            }
            else
            {
                done.SetResult();
            }
        });
        return done.Awaitable;
    }

    // The light at a point: the sky colour where nothing was baked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Color SamplePosition(Vector3 worldPos, bool useBlur)
    {
        // This stub reads no grid: worldPos and useBlur are ignored. The result is the sky colour
        // when no data is held, and a flat white scaled by brightness otherwise.
        return lightMapData.Uncompressed == null ? skyColor : Color.white * brightness;
    }

    public float SamplePositionAlpha(Vector3 worldPos, bool useBlur)
    {
        return SamplePosition(worldPos, useBlur).a;
    }
}
