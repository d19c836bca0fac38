// Stand-in for the Unity engine API (not Unity's code): UnityEngine.Rendering types. No frame is
// ever rendered, so the render pipeline events never fire.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
    }
}
