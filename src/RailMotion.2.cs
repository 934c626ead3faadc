using UnityEngine;

namespace Belvodex;

/// <summary>
/// Turns wheels. The turning of a wheel is taken from how far the car has
/// moved since the last frame, so it works the same on every client.
/// </summary>
public class RailMotion : MonoBehaviour
{
    public const float WheelRadius = 0.42f;

    // A network teleport moves many metres at once, and rotating by it would
    // spin the wheels for a moment; a real frame never moves this far.
    const float MaxStep = 5f;

    public Transform[] m_axles = new Transform[0];

    // The wheel radius of each axle; WheelRadius where none is given.
    public float[] m_radii = new float[0];
    /// <summary>
    /// The last direction of travel, +1 or -1; it is kept while standing, so sparks fly the way the
    /// car last moved.
    /// </summary>
    float m_way = 1;

    public ZSFX m_wheels;
    public ZSFX m_engine;
    public ParticleSystem m_sparks;

    // Sparks start when a car above nine tenths of the top speed slows by
    // more than SparkBrake m/s², and end below SparkEnd or when it stops
    // slowing.
    const float SparkFrom = .9f, SparkEnd = 2, SparkBrake = 1.2f;
    const float SparkEvery = .05f;

    // The brake sound played while the sparks fly.
    const float BrakeSoundReach = 120, BrakeSoundVolume = .2f, BrakeSoundFade = 3;
    AudioSource m_brakeSound;
    /// <summary>
    /// Sparks come from both rails, this far to each side of the middle.
    /// </summary>
    const float RailFromMiddle = .7f;
    bool m_braking;
    float m_shownSpeed, m_nextSpark;

    ZNetView m_nview;
    Vector3 m_last;
    bool m_placed;
    float m_speed;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    void Start()
    {
        // Silent until the first Sound call sets the volume from the speed.
        m_wheels?.SetVolumeModifier(0);
        m_engine?.SetVolumeModifier(0);
    }

    /// <summary>Smoothed speed in metres per second.</summary>
    public float Speed => m_speed;

    public float Angle(int axle) =>
        axle < m_angles.Length ? m_angles[axle] : 0;

    float[] m_angles = new float[0];

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        Vector3 here = transform.position;
        // On the first frame the car counts as not moving, rather than having come from the
        // origin.
        if (!m_placed)
        {
            m_last = here;
            m_placed = true;
        }
        // In the car's own frame, so moving backwards turns the wheels
        // backwards.
        float went = Vector3.Dot(here - m_last, transform.forward);
        m_last = here;
        if (Mathf.Abs(went) > MaxStep)
        {
            went = 0;
        }
        // Standing still leaves m_way as it was.
        if (went != 0)
        {
            m_way = Mathf.Sign(went);
        }

        // A change in the number of axles starts every angle again at 0.
        if (m_angles.Length != m_axles.Length)
        {
            m_angles = new float[m_axles.Length];
        }
        for (int i = 0; i < m_axles.Length; i++)
        {
            float radius = i < m_radii.Length ? m_radii[i] : WheelRadius;
            // For example, 0.1 m at radius 0.42 is 0.238 rad, about 13.6 degrees; Repeat keeps the
            // angle within 0 to 360.
            m_angles[i] = Mathf.Repeat(
                m_angles[i] + went / radius * Mathf.Rad2Deg, 360);
            m_axles[i].localRotation =
                Quaternion.Euler(m_angles[i], 0, 0);
        }

        if (dt > 0)
        {
            // At 60 fps the speed moves a tenth of the way to the measured value each frame; at a
            // sixth of a second or more per frame it jumps straight to it.
            m_speed = Mathf.Lerp(
                m_speed, Mathf.Abs(went) / dt, Mathf.Clamp01(dt * 6));
        }

        Sound();
        Sparks(dt);
    }

    void BrakeSound(float dt)
    {
        // Only a car with an engine plays the brake sound.
        if (m_engine == null)
        {
            return;
        }
        // Starts, or restarts after it ended, while braking; without a clip no source is made and
        // it is tried again next frame.
        if (m_braking &&
            (m_brakeSound == null || !m_brakeSound.isPlaying))
        {
            var clip = Horn.BrakeClip();
            if (clip == null)
            {
                return;
            }
            if (m_brakeSound == null)
            {
                m_brakeSound = gameObject.AddComponent<AudioSource>();
                m_brakeSound.spatialBlend = 1;
                m_brakeSound.rolloffMode = AudioRolloffMode.Linear;
                m_brakeSound.minDistance = 10;
                m_brakeSound.maxDistance = BrakeSoundReach;
                m_brakeSound.playOnAwake = false;
                // So the player's volume settings apply to it.
                m_brakeSound.outputAudioMixerGroup = Horn.Mixer(gameObject);
            }
            m_brakeSound.clip = clip;
            // Reset on every play because the fade may have lowered it.
            m_brakeSound.volume = BrakeSoundVolume;
            m_brakeSound.Play();
        }
        else if (!m_braking && m_brakeSound != null && m_brakeSound.isPlaying)
        {
            // Fades 3 per second, so 0.2 is gone in about 0.07 s.
            m_brakeSound.volume = Mathf.MoveTowards(
                m_brakeSound.volume, 0, BrakeSoundFade * dt);
            if (m_brakeSound.volume <= 0)
            {
                m_brakeSound.Stop();
            }
        }
    }

    void Sparks(float dt)
    {
        if (m_sparks == null || dt <= 0)
        {
            return;
        }
        // Change of the smoothed speed per second, negative while slowing; read before
        // m_shownSpeed is updated.
        float slowing = (m_speed - m_shownSpeed) / dt;
        m_shownSpeed = m_speed;
        if (!m_braking)
        {
            m_braking = m_speed >= Train.TopSpeed * SparkFrom &&
                        slowing < -SparkBrake;
            if (m_braking)
            {
                RailPlugin.Log.LogInfo(
                    $"rail sparks: {name} brakes from {m_speed:0.0} m/s");
            }
        }
        else if (m_speed < SparkEnd || slowing > -SparkBrake)
        {
            m_braking = false;
            RailPlugin.Log.LogInfo(
                $"rail sparks: {name} ends at {m_speed:0.0} m/s");
        }
        // Runs on every frame, before the spark timer, so the fade goes on between bursts.
        BrakeSound(dt);
        if (!m_braking || Time.time < m_nextSpark)
        {
            return;
        }
        m_nextSpark = Time.time + SparkEvery;

        // InverseLerp clamps to 0..1, so 0 to 6 sparks per rail and axle; halfway between SparkEnd
        // and the top speed gives 3.
        int batch = Mathf.CeilToInt(
            Mathf.InverseLerp(SparkEnd, Train.TopSpeed, m_speed) * 6);
        for (int i = 0; i < m_axles.Length; i++)
        {
            float radius = i < m_radii.Length ? m_radii[i] : WheelRadius;
            // The axle centre lowered by the wheel radius, where the wheel meets the rail.
            Vector3 tread = transform.TransformPoint(m_axles[i].localPosition) -
                            transform.up * radius;
            foreach (float across in new[] { -RailFromMiddle, RailFromMiddle })
            {
                var burst = new ParticleSystem.EmitParams
                {
                    position = tread + transform.right * across,
                    applyShapeToPosition = false,
                    velocity = transform.forward * m_way *
                               Random.Range(2f, 8f) +
                               transform.up * Random.Range(.8f, 3.5f) +
                               transform.right * across *
                               Random.Range(.3f, 2.5f)
                };
                m_sparks.Emit(burst, batch);
            }
        }
    }

    /// <summary>
    /// Wheels hum with speed; the engine is heard only while it is fired.
    /// </summary>
    void Sound()
    {
        // Reaches 1 at 10 m/s.
        float fast = Mathf.Clamp01(m_speed / 10);
        if (m_wheels != null)
        {
            m_wheels.SetVolumeModifier(Mathf.Clamp01(m_speed / 3));
            m_wheels.SetPitchModifier(Mathf.Lerp(.55f, .8f, fast));
        }
        if (m_engine != null)
        {
            var zdo = m_nview != null ? m_nview.GetZDO() : null;
            bool yes = m_nview != null && m_nview.IsValid() && zdo != null &&
                       Train.Fired(zdo);
            m_engine.SetVolumeModifier(yes ? Mathf.Lerp(.3f, 1, fast) : 0);
            // Pitch goes from .75 at rest to the value of SparkBrake, 1.2, at 10 m/s; changing
            // SparkBrake changes it too.
            m_engine.SetPitchModifier(Mathf.Lerp(.75f, SparkBrake, fast));
        }
    }
}
