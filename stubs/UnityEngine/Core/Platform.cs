// Stand-in of UnityEngine.Screen, SystemInfo, QualitySettings, FrameTiming(Manager), Awaitable and AwaitableCompletionSource (UnityEngine), written from the mod's callers in src/.
// Nothing renders here: the graphics device is the Null device, without compute shaders, ray tracing or async read-back.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        /// <summary>
        /// Fixed at 96 in this stub, whereas Unity reports the display's actual DPI, or 0 when it
        /// cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }

        /// <summary>
        /// The new size shows in width and height at once here, whereas in Unity a resolution
        /// switch only takes effect at the end of the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => string.Empty;
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsMemorySize => 0;
        public static bool supportsComputeShaders => false;
        public static bool supportsRayTracing => false;
        public static bool supportsRayTracingShaders => false;
        public static bool supportsAsyncGPUReadback => false;
        public static int processorCount => Environment.ProcessorCount;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        /// <summary>
        /// A fixed string here, the same on every machine, unlike Unity, which gives an identifier
        /// derived from the device.
        /// </summary>
        public static string deviceUniqueIdentifier => "standin-device";
        public static string deviceName => Environment.MachineName;

        public static string processorType
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/cpuinfo"))
                    {
                        foreach (string line in File.ReadLines("/proc/cpuinfo"))
                        {
                            if (line.StartsWith("model name", StringComparison.Ordinal))
                            {
                                return line.Substring(line.IndexOf(':') + 1).Trim();
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown";
            }
        }

        /// <summary>Physical memory in MB (from /proc/meminfo where there is one).</summary>
        public static int systemMemorySize
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/meminfo"))
                    {
                        foreach (string line in File.ReadLines("/proc/meminfo"))
                        {
                            if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                            {
                                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                return (int)(long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) / 1024);
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (FormatException)
                {
                }
                return 0;
            }
        }

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => false;

        public static bool SupportsTextureFormat(TextureFormat format) => false;
    }

    public sealed class QualitySettings
    {
        /// <summary>
        /// Always Linear here, whereas Unity reports the color space the project is set to.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public struct FrameTiming
    {
        public ulong cpuTimePresentCalled;
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public ulong frameStartTimestamp;
        public ulong firstSubmitTimestamp;
        public float heightScale;
        public float widthScale;
        public uint syncInterval;
    }

    /// <summary>Frame timing statistics are not available without a graphics device: nothing is captured.</summary>
    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;

        public static void CaptureFrameTimings()
        {
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;

        public static ulong GetCpuTimerFrequency() => (ulong)System.Diagnostics.Stopwatch.Frequency;

        public static ulong GetGpuTimerFrequency() => 0;
    }

    public class AwaitableCompletionSource
    {
        private readonly object gate = new object();

        public Awaitable Awaitable { get; private set; } = new Awaitable();

        public void SetResult()
        {
            if (!TrySetResult())
            {
                throw new InvalidOperationException("Can't raise completion of the same Awaitable twice");
            }
        }

        public void SetException(Exception exception)
        {
            if (!TrySetException(exception))
            {
                throw new InvalidOperationException("Can't raise completion of the same Awaitable twice");
            }
        }

        public void SetCanceled()
        {
            if (!TrySetCanceled())
            {
                throw new InvalidOperationException("Can't raise completion of the same Awaitable twice");
            }
        }

        public bool TrySetResult() => TryComplete(null);

        public bool TrySetException(Exception exception) => TryComplete(exception ?? new Exception("Awaitable failed"));

        public bool TrySetCanceled() => TryComplete(new OperationCanceledException());

        private bool TryComplete(Exception e)
        {
            lock (gate)
            {
                if (Awaitable.IsCompleted)
                {
                    return false;
                }
                Awaitable.Complete(e);
                return true;
            }
        }

        public void Reset()
        {
            Awaitable = new Awaitable();
        }
    }

    /// <summary>An awaitable that engine code completes. Continuations run on the main thread: at once when completed there, else in the next frame.</summary>
    public class Awaitable
    {
        private readonly object gate = new object();
        private volatile bool done;
        private Exception error;
        private Action continuation;

        internal Awaitable()
        {
        }

        internal static Awaitable Completed(Exception error = null)
        {
            Awaitable a = new Awaitable();
            a.Complete(error);
            return a;
        }

        internal void Complete(Exception e = null)
        {
            Action c;
            lock (gate)
            {
                if (done)
                {
                    return;
                }
                error = e;
                done = true;
                c = continuation;
                continuation = null;
            }
            if (c != null)
            {
                StandIn.Host.RunOnMainThread(c);
            }
        }

        public bool IsCompleted => done;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable owner;

            internal Awaiter(Awaitable owner)
            {
                this.owner = owner;
            }

            public bool IsCompleted => owner.done;

            public void OnCompleted(Action continuation)
            {
                bool runNow;
                lock (owner.gate)
                {
                    runNow = owner.done;
                    if (!runNow)
                    {
                        owner.continuation += continuation;
                    }
                }
                if (runNow)
                {
                    StandIn.Host.RunOnMainThread(continuation);
                }
            }

            public void GetResult()
            {
                if (owner.error != null)
                {
                    throw owner.error;
                }
            }
        }
    }
}
