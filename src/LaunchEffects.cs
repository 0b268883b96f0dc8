/*
 * Builds and plays a launch effect on the ship's elevator transform: a charge phase with audio and
 * a pre-launch shake, then a rocket that climbs with a flame, a flash and a trail. Play cancels
 * any earlier run and starts a coroutine on the given MonoBehaviour. Every timing check is
 * measured from a start time shifted back by the elapsed seconds, so the sequence can begin
 * partway through. Static fields hold the one active root, the coroutine and its owner, plus clips
 * and materials that are built lazily and reused. Destroying root ends the effect, and each loop
 * stops once root is null.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
namespace WeatherNeutralizer
{
    static class LaunchEffects
    {
        /// <summary>
        /// Parent of every spawned object and of the audio source; the coroutine's loops exit when
        /// it becomes null.
        /// </summary>
        static GameObject root;
        static Coroutine running;
        static MonoBehaviour owner;
        static AudioClip charge;
        static AudioClip launch;
        static Material shellMaterial;
        static Material glowMaterial;
        internal static void Play(MonoBehaviour runner, double elapsed)
        { Cancel(); owner = runner; running = runner.StartCoroutine(Sequence((float)elapsed)); }
        /// <summary>
        /// Each field is null-checked, so this also works when idle; owner is kept so the coroutine
        /// is stopped on the MonoBehaviour that started it.
        /// </summary>
        internal static void Cancel()
        { if (owner != null && running != null) owner.StopCoroutine(running); running = null; if (root != null) Object.Destroy(root); root = null; }
        static IEnumerator Sequence(float elapsed)
        {
            if (StartOfRound.Instance == null) yield break;
            // The charge clip lasts 3.2 s, the same offset the sequence later treats as the moment
            // of launch.
            if (charge is null) charge = MakeSound("WeatherNeutralizer_Charge", 3.2f, false);
            if (launch is null) launch = MakeSound("WeatherNeutralizer_Launch", 2.4f, true);
            root = new GameObject("WeatherNeutralizer_LaunchEffect");
            root.transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
            root.transform.localPosition = new Vector3(0, 4.2f, -3);
            AudioSource source = root.AddComponent<AudioSource>();
            source.spatialBlend = 1; source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 8; source.maxDistance = 100; source.volume = Plugin.EffectVolume.Value; source.playOnAwake = false;
            // With elapsed 1.0, start lies one second in the past and the charge clip plays from
            // 1.0 s.
            float start = Time.realtimeSinceStartup - elapsed;
            if (elapsed < PurchasePolicy.ChargeSeconds) { source.clip = charge; source.time = elapsed; source.Play(); }
            // If elapsed is already past 2.35 s, the pre-launch shake is treated as done and not
            // replayed.
            float rumbleAt = 2.35f; bool rumbled = elapsed >= rumbleAt;
            while (root != null && Time.realtimeSinceStartup - start < PurchasePolicy.ChargeSeconds)
            { if (!rumbled && Time.realtimeSinceStartup - start >= rumbleAt) { rumbled = true; ShakeNearShip(false); } yield return null; }
            if (root == null) yield break;
            // With elapsed 4.0, sinceLaunch is 0.8, so the launch clip resumes 0.8 s in and the
            // firing shake, limited to the first 0.35 s, is skipped.
            float sinceLaunch = Mathf.Max(0, Time.realtimeSinceStartup - start - 3.2f);
            source.Stop();
            if (sinceLaunch < launch.length) { source.clip = launch; source.time = sinceLaunch; source.Play(); }
            if (sinceLaunch < .35f) ShakeNearShip(true);
            // Only the server raises the in-game noise, and only when the ship is not in its ship
            // phase.
            if (StartOfRound.Instance.IsServer && !StartOfRound.Instance.inShipPhase && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(root.transform.position, 35, .9f, 0, false, 731947);
            // Shaders are tried in order; if none is found, only the audio and shakes remain, and
            // the root is removed after 2.5 s.
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("No supported projectile shader found; launch audio and camera shake will still play.");
                yield return new WaitForSeconds(2.5f); if (root != null) Object.Destroy(root); root = null; running = null; yield break;
            }
            if (shellMaterial is null) shellMaterial = Material(shader, new Color(.85f, .92f, .95f));
            // Colour channels above 1 give the glow a brighter-than-white tint.
            if (glowMaterial is null) glowMaterial = Material(shader, new Color(.15f, 2.2f, 3.5f));
            GameObject rocket = Primitive("Neutralizer rocket", PrimitiveType.Capsule, root.transform, new Vector3(.18f, .6f, .18f), shellMaterial);
            // The flame is parented to the rocket, so it follows the climb and its scale is
            // relative to the rocket's.
            GameObject flame = Primitive("Rocket exhaust", PrimitiveType.Sphere, rocket.transform, new Vector3(2.5f, 1.2f, 2.5f), glowMaterial);
            flame.transform.localPosition = new Vector3(0, -1.4f, 0);
            GameObject flash = Primitive("Launch burst", PrimitiveType.Sphere, root.transform, Vector3.zero, glowMaterial);
            flash.transform.localPosition = Vector3.up * .8f;
            TrailRenderer trail = rocket.AddComponent<TrailRenderer>(); trail.sharedMaterial = glowMaterial; trail.time = 1.6f; trail.startWidth = .42f; trail.endWidth = .02f; trail.minVertexDistance = .2f; trail.startColor = Color.cyan; trail.endColor = new Color(.2f, .8f, 1, 0);
            while (root != null && Time.realtimeSinceStartup - start < 7)
            {
                // p is seconds since launch, floored at 0; the height is 0.8 + 12p + 20p², so p =
                // 1 gives 32.8 and the 7 s cutoff (p = 3.8) gives 335.2 local units.
                float p = Mathf.Max(0, Time.realtimeSinceStartup - start - 3.2f);
                rocket.transform.localPosition = Vector3.up * (.8f + p * 12 + p * p * 20);
                flame.transform.localScale = new Vector3(2.5f, 1 + .3f * Mathf.Sin(p * 45), 2.5f);
                // The flash follows half a sine wave, peaking at scale 3.2 when p = 0.15, and is
                // hidden after 0.3 s.
                if (p < .3f) flash.transform.localScale = Vector3.one * (3.2f * Mathf.Sin(Mathf.PI * p / .3f)); else if (flash.activeSelf) flash.SetActive(false);
                yield return null;
            }
            if (root != null) Object.Destroy(root); root = null; running = null;
        }
        /// <summary>
        /// A dead local player is replaced by the spectated player; players inside the factory get
        /// no shake. Charge: Big within 18 units. Firing: VeryStrong within 18, Big within 35,
        /// Small within 55, nothing beyond that.
        /// </summary>
        static void ShakeNearShip(bool firing)
        {
            if (!Plugin.CameraShake.Value || root == null || HUDManager.Instance == null || GameNetworkManager.Instance == null) return;
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null) return;
            if (player.isPlayerDead) player = player.spectatedPlayerScript;
            if (player == null || player.isPlayerDead || player.isInsideFactory) return;
            float distance = Vector3.Distance(player.transform.position, root.transform.position);
            if (!firing)
            { if (distance <= 18) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big); return; }
            if (distance <= 18) HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong); else if (distance <= 35) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big); else if (distance <= 55) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }
        /// <summary>
        /// The colour is written to each of the three property names the shader has, so one helper
        /// serves every fallback shader.
        /// </summary>
        static Material Material(Shader shader, Color color)
        {
            Material material = new Material(shader); material.name = "Weather Neutralizer generated material";
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            return material;
        }
        /// <summary>
        /// The collider is disabled before Destroy because Unity defers destruction to the end of
        /// the frame.
        /// </summary>
        static GameObject Primitive(string name, PrimitiveType type, Transform parent, Vector3 scale, Material material)
        { GameObject primitive = GameObject.CreatePrimitive(type); primitive.name = name; primitive.transform.SetParent(parent, false); primitive.transform.localScale = scale; Collider collider = primitive.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider); primitive.GetComponent<Renderer>().sharedMaterial = material; return primitive; }
        static AudioClip MakeSound(string name, float seconds, bool firing)
        {
            // Mono audio at 24 kHz, with noise from a linear congruential generator with a fixed
            // seed, scaled into the range -1 to 1.
            const int rate = 24000; float[] data = new float[(int)(seconds * rate)]; double phase = 0, lowPass = 0; uint seed = 18473;
            // lowPass is a one-pole low-pass of the noise, which gives a deep rumble for the launch
            // burn.
            for (int i = 0; i < data.Length; i++) { double time = i / (double)rate, progress = time / seconds; seed = seed * 1664525 + 1013904223; double noise = seed / 4294967295.0 * 2 - 1; lowPass += (noise - lowPass) * .075;
                if (!firing)
                {
                    // The charge pitch sweeps quadratically from 130 Hz to 1180 Hz; swell fades in
                    // over 0.1 s and out over the final 1/30 s.
                    phase += (130 + 1050 * progress * progress) * 2 * System.Math.PI / rate;
                    double swell = System.Math.Min(1, time * 10) * System.Math.Min(1, (seconds - time) * 30), mechanical = .65 + .35 * System.Math.Sin(System.Math.PI * 2 * time * (5 + progress * 12)), servo = .14 * System.Math.Sin(System.Math.PI * 2 * 48 * time) * (.25 + .75 * progress * progress);
                    data[i] = (float)(swell * (mechanical * (.23 * System.Math.Sin(phase) + .09 * System.Math.Sin(phase * 1.505) + noise * .035) + servo));
                }
                else
                {
                    // The rumble frequency decays from 92 Hz toward 38 Hz; tanh soft-clips the
                    // summed layers, and the whoosh begins at 0.85 s.
                    phase += (38 + 54 * System.Math.Exp(-time * 6)) * 2 * System.Math.PI / rate;
                    double env = System.Math.Min(1, time * 100) * System.Math.Min(1, (seconds - time) * 18), ignition = .32 * noise * System.Math.Exp(-time * 6.5), rumble = .56 * System.Math.Sin(phase) * System.Math.Exp(-time * 1.9), burn = .42 * lowPass * System.Math.Exp(-time * 1.3), whoosh = time > .85 ? System.Math.Sin(System.Math.PI * 2 * 1100 * time) * System.Math.Exp(-(time - .85) * 10) * .08 : 0;
                    data[i] = (float)(env * .9 * System.Math.Tanh(1.2 * (ignition + rumble + burn + whoosh)));
                }
            }
            // A non-streaming, one-channel clip holding the generated samples.
            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false); clip.SetData(data, 0); return clip;
        }
    }
}
