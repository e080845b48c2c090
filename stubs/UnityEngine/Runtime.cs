// Stand-in for the Unity engine's clock, application paths and player loop
// (UnityEngine.CoreModule): the host runs each frame and sets the folders.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Stand-in only: one frame of the engine's loop, in its order: every active behaviour's
    // Update, then every LateUpdate, then the render pipeline for the given cameras.
    public static class EngineLoop
    {
        public static void RunFrame(float deltaTime, List<Camera> cameras)
        {
            Time.Advance(deltaTime);
            Send("Update");
            Send("LateUpdate");
            RenderPipelineManager.Render(cameras);
        }

        private static void Send(string message)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component component in go.components.ToArray())
                    if (component is Behaviour behaviour && behaviour && behaviour.enabled) behaviour.CallMessage(message);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static int frameCount { get; private set; }

        // Stand-in only: the engine starts a new frame that lasts deltaTime seconds.
        public static void Advance(float delta)
        {
            deltaTime = delta;
            time += delta;
            frameCount++;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "persistent");
    }
}
