/*
 * Builds the built-in provider from spec text on every read of Provider. It pairs each owner type,
 * Component first and then GameObject, with each of the 17 accessor entries. That gives 34
 * property-get entries that map a retired accessor to GetComponent<T>() with the component as T.
 * It then adds one string-based AddComponent replacement and one SampleAnimation retarget, 36
 * entries in all.
 */
namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The built-in entries: retired engine API whose replacement no attribute can describe.
    /// </summary>
    public static class DefaultConfiguration
    {
        /// <summary>
        /// Holds the bracketed assembly, then the namespace with a trailing dot.
        /// TypeReferenceSpec.Parse reads "[UnityEngine]" as the defining assembly, and the type
        /// name is appended directly.
        /// </summary>
        private const string Engine = "[UnityEngine] UnityEngine.";

        /// <summary>
        /// The retired component accessors and the component type each one gives.
        /// </summary>
        private static readonly string[][] ComponentAccessors =
        {
            new[] { "rigidbody", "Rigidbody" },
            new[] { "rigidbody2D", "Rigidbody2D" },
            new[] { "camera", "Camera" },
            new[] { "light", "Light" },
            new[] { "animation", "Animation" },
            new[] { "constantForce", "ConstantForce" },
            new[] { "renderer", "Renderer" },
            new[] { "audio", "AudioSource" },
            new[] { "networkView", "NetworkView" },
            new[] { "collider", "Collider" },
            new[] { "collider2D", "Collider2D" },
            new[] { "hingeJoint", "HingeJoint" },
            new[] { "particleSystem", "ParticleSystem" },
            new[] { "guiText", "GUIText" },
            new[] { "guiTexture", "GUITexture" },
            new[] { "guiElement", "GUIElement" },
            new[] { "particleEmitter", "ParticleEmitter" },
        };

        /// <summary>
        /// A new provider on each call, so callers may add to it.
        /// </summary>
        public static ConfigurationProvider Provider
        {
            get
            {
                var provider = new ConfigurationProvider();
                foreach (var owner in new[] { "Component", "GameObject" })
                {
                    foreach (var accessor in ComponentAccessors)
                    {
                        // For GameObject and {"audio", "AudioSource"} the source is "[UnityEngine]
                        // UnityEngine.GameObject.get_audio()". Its "()" parses to an empty
                        // parameter list, meaning zero parameters rather than "(*)". The target
                        // has generic argument "T", and the argument spec is "[UnityEngine]
                        // UnityEngine.AudioSource".
                        provider.PropertyGetsToReplaceWithGenericMethod.Add(new ReplacePropertyGetWithGenericMethodConfig(
                            MemberReferenceSpec.Parse($"{Engine}{owner}.get_{accessor[0]}()"),
                            MemberReferenceSpec.Parse($"{Engine}{owner}.GetComponent<T>()"),
                            TypeReferenceSpec.Parse(Engine + accessor[1])));
                    }
                }

                // The System.String parameter states no assembly, so it matches a string parameter
                // from any assembly.
                provider.StringBasedMethodReplacements.Add(new StringBasedMethodReplacementConfig(
                    MemberReferenceSpec.Parse($"{Engine}GameObject.AddComponent(System.String)"),
                    MemberReferenceSpec.Parse($"{Engine}GameObject.AddComponent<T>()")));

                // The target names a declaring type, so this is not a rename. "[*] System.Single"
                // gives the parameter assembly "*", which the parameter comparison treats as any
                // assembly.
                provider.MethodRetargets.Add(new MemberReferenceReplacementConfig(
                    MemberReferenceSpec.Parse($"{Engine}GameObject.SampleAnimation({Engine}Object, System.Single)"),
                    MemberReferenceSpec.Parse($"{Engine}AnimationClip.SampleAnimation({Engine}GameObject, [*] System.Single)")));

                // The caller owns this fresh provider, so adding to it leaves later reads
                // unaffected.
                return provider;
            }
        }
    }
}
