using UnityEngine;

namespace Game
{
    /// <summary>
    /// Written against the engine's retired API, for the updater to rewrite.
    /// </summary>
    public static class Player
    {
        public static string Spawn()
        {
            var player = new GameObject();
            player.AddComponent("Rigidbody");
            var body = player.rigidbody;
            body.velocity = 2f;

            var clip = new AnimationClip();
            player.SampleAnimation(clip, 0.5f);

            return $"velocity {body.velocity}, sampled at {clip.sampledTime}, jumping {LegacyInput.GetKey("space")}";
        }
    }
}
