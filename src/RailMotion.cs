/*
 * Drives the looks of a train part from how it moved each frame. LateUpdate measures the road gone
 * along her forward since the last frame and turns each axle by it. It then smooths a speed, sets
 * the wheel and engine sounds and runs Sparks. On the locomotive, Sparks calls Braking, which
 * reads the networked speed in 0.25 second windows to decide when braking starts and ends. While
 * she brakes, Braking calls Hold on each loaded wagon; a wagon stops 0.3 seconds after its last
 * Hold. BrakeSound plays one clip per braking and fades it out once braking ends.
 */
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>Turns the wheels of a train by the road a part has gone, and sparks the rail when it brakes.</summary>
///
/// <remarks>The locomotive decides when it brakes and passes it on to her wagons.</remarks>
public class RailMotion : MonoBehaviour
{
  /// <summary>The radius of a wheel, where none is set for an axle.</summary>
  public const float WheelRadius = 0.42f;

  /// <summary>
  /// A frame's move longer than this is taken as a jump, not a roll, and turns nothing.
  /// </summary>
  private const float MaxStep = 5f;

  /// <summary>The sound of the wheels, pitched by the speed.</summary>
  public ZSFX m_wheels;

  /// <summary>The sound of the engine, heard while the locomotive is fired.</summary>
  public ZSFX m_engine;

  /// <summary>What the wheels throw while the train brakes.</summary>
  public ParticleSystem m_sparks;

  /// <summary>The axles turned by the road gone.</summary>
  public Transform[] m_axles = new Transform[0];

  /// <summary>Their radius in world units, that of a wagon where one is not set.</summary>
  public float[] m_radii = new float[0];

  /// <summary>The share of her top speed she must have had for a fall of the speed to count as braking.</summary>
  private const float SparkFrom = 0.9f;

  /// <summary>Below this speed braking ends, and from it the strength rises.</summary>
  private const float SparkEnd = 2f;

  /// <summary>How fast the speed must fall, in m/s each second, for braking to start.</summary>
  private const float SparkBrake = 1.2f;

  /// <summary>Seconds between two bursts of sparks.</summary>
  private const float SparkEvery = 0.05f;

  /// <summary>Seconds over which the fall of the speed is measured.</summary>
  private const float BrakeWindow = 0.25f;

  /// <summary>Seconds without a fall of the speed after which braking ends.</summary>
  private const float BrakeStill = 1.5f;

  /// <summary>Seconds a wagon keeps braking after the locomotive last asked.</summary>
  private const float BrakeHeld = 0.3f;

  /// <summary>Seconds braking lasts at least.</summary>
  private const float BrakeLeast = 1f;

  /// <summary>The reach, the volume and the fade per second of the brake sound.</summary>
  private const float BrakeSoundReach = 120f;
  private const float BrakeSoundVolume = 0.2f;
  private const float BrakeSoundFade = 3f;

  /// <summary>Seconds at least between two brake sounds.</summary>
  private const float BrakeSoundGap = 3f;

  /// <summary>The source the brake sound plays from, made when it is first needed.</summary>
  private AudioSource m_brakeSound;

  /// <summary>How far the rail is from her middle, to each side.</summary>
  private const float RailFromMiddle = 0.7f;

  /// <summary>Whether the train brakes now.</summary>
  private bool m_braking;

  /// <summary>How hard it brakes, from 0 to 1.</summary>
  private float m_strength;

  /// <summary>When the current window of speed readings started.</summary>
  private float m_windowStart = -1f;

  /// <summary>The speed at the start of the window.</summary>
  private float m_windowSpeed;

  /// <summary>The way the part moves, 1 forwards and -1 backwards.</summary>
  private float m_way = 1f;

  /// <summary>When the speed last fell.</summary>
  private float m_lastFall;

  /// <summary>When braking started.</summary>
  private float m_brakeSince;

  /// <summary>Until when a wagon keeps braking without being asked again.</summary>
  private float m_heldUntil;

  /// <summary>Whether the brake sound has played since braking started.</summary>
  private bool m_soundPlayed;

  /// <summary>When the brake sound may play again.</summary>
  private float m_nextSound;

  /// <summary>
  /// One angle per axle, kept between frames and resized when the axle count changes.
  /// </summary>
  private float[] m_angles = new float[0];
  private ZNetView m_nview;
  private Vector3 m_last;
  private float m_nextSpark;
  /// <summary>
  /// The first frame only takes the position, so the first step is zero rather than the whole road
  /// from the origin.
  /// </summary>
  private bool m_placed;
  private float m_speed;

  private void Awake() => this.m_nview = this.GetComponent<ZNetView>();

  /// <summary>
  /// Both sounds start silent; Sound raises them with the speed.
  /// </summary>
  private void Start()
  {
    this.m_wheels?.SetVolumeModifier(0f);
    this.m_engine?.SetVolumeModifier(0f);
  }

  /// <summary>How fast she is going now.</summary>
  public float Speed => this.m_speed;

  /// <summary>The angle an axle is turned to now, in degrees, 0 where there is no such axle.</summary>
  public float Angle(int axle) => axle >= this.m_angles.Length ? 0.0f : this.m_angles[axle];

  private void LateUpdate()
  {
    float deltaTime = Time.deltaTime;
    Vector3 position = this.transform.position;
    if (!this.m_placed)
    {
      this.m_last = position;
      this.m_placed = true;
    }
    // Only the signed move along her forward counts, so sideways drift turns no wheel.
    float step = Vector3.Dot(position - this.m_last, this.transform.forward);
    this.m_last = position;
    if (Mathf.Abs(step) > MaxStep)
      step = 0.0f;
    // The way stays at the last nonzero move, so a standing part keeps the direction the sparks
    // were thrown.
    if (step != 0f)
      this.m_way = Mathf.Sign(step);
    if (this.m_angles.Length != this.m_axles.Length)
      this.m_angles = new float[this.m_axles.Length];
    for (int index = 0; index < this.m_axles.Length; ++index)
    {
      float radius = index < this.m_radii.Length ? this.m_radii[index] : WheelRadius;
      // Distance over radius gives radians, and 57.29578 turns them to degrees. 0.1 m on a 0.42
      // radius turns the axle about 13.6 degrees.
      this.m_angles[index] = Mathf.Repeat(this.m_angles[index] + step / radius * 57.29578f, 360f);
      this.m_axles[index].localRotation = Quaternion.Euler(this.m_angles[index], 0.0f, 0.0f);
    }
    if (deltaTime > 0f)
      this.m_speed = Mathf.Lerp(this.m_speed, Mathf.Abs(step) / deltaTime, Mathf.Clamp01(deltaTime * 6f));
    this.Sound();
    this.Sparks(deltaTime);
  }

  private void BrakeSound(float dt)
  {
    // Only a part with an engine sound plays the brake sound.
    if (this.m_engine == null)
      return;
    if (!Settings.BrakeSound)
    {
      // Turning the setting off stops a clip already playing.
      if (this.m_brakeSound != null && this.m_brakeSound.isPlaying)
        this.m_brakeSound.Stop();
      return;
    }
    // At most one clip per braking, and none sooner than 3 seconds after the last.
    if (this.m_braking && !this.m_soundPlayed && Time.time >= this.m_nextSound)
    {
      if (this.m_brakeSound == null || !this.m_brakeSound.isPlaying)
      {
        // The clip is marked played and the gap started before it is fetched, so a missing clip is
        // not asked for again during the same braking.
        this.m_soundPlayed = true;
        this.m_nextSound = Time.time + BrakeSoundGap;
        AudioClip clip = Horn.BrakeClip();
        if (clip == null)
          return;
        if (this.m_brakeSound == null)
        {
          // Made once and reused: fully 3D, fading linearly from 10 to silence at 120.
          this.m_brakeSound = this.gameObject.AddComponent<AudioSource>();
          this.m_brakeSound.spatialBlend = 1f;
          this.m_brakeSound.rolloffMode = AudioRolloffMode.Linear;
          this.m_brakeSound.minDistance = 10f;
          this.m_brakeSound.maxDistance = BrakeSoundReach;
          this.m_brakeSound.playOnAwake = false;
          this.m_brakeSound.outputAudioMixerGroup = Horn.Mixer(this.gameObject);
        }
        this.m_brakeSound.clip = clip;
        this.m_brakeSound.volume = BrakeSoundVolume;
        this.m_brakeSound.Play();
        RailPlugin.Log.LogInfo("rail sparks: " + this.name + " plays the brake sound");
        return;
      }
    }
    // Once braking ends, a playing clip fades by 3 volume each second, so from 0.2 it stops after
    // about 0.07 seconds.
    if (this.m_braking || !(this.m_brakeSound != null) || !this.m_brakeSound.isPlaying)
      return;
    this.m_brakeSound.volume = Mathf.MoveTowards(this.m_brakeSound.volume, 0f, BrakeSoundFade * dt);
    if (this.m_brakeSound.volume > 0f)
      return;
    this.m_brakeSound.Stop();
  }

  /// <summary>Makes a wagon brake with the strength of its locomotive, for a short while.</summary>
  public void Hold(float strength)
  {
    this.m_braking = true;
    this.m_strength = strength;
    // Hold must come again within 0.3 seconds, or Sparks ends the wagon's braking.
    this.m_heldUntil = Time.time + BrakeHeld;
  }

  /// <summary>Decides, from how the speed is falling now, whether the locomotive brakes, and passes it on to her wagons.</summary>
  private void Braking()
  {
    if (this.m_nview == null || !this.m_nview.IsValid())
      return;
    ZDO zdo = this.m_nview.GetZDO();
    // Reads the speed shared on the network, so the windows see the same fall wherever she is
    // simulated.
    float speed = Mathf.Abs(zdo.GetFloat("bf_speed", 0.0f));
    float time = Time.time;
    float maxSpeed = Train.TopSpeedOf(zdo);
    // Strength runs from 0 at 2 m/s to 1 at top speed, from the smoothed speed. With a top speed
    // of 12, a speed of 7 gives 0.5.
    this.m_strength = Mathf.InverseLerp(SparkEnd, maxSpeed, this.m_speed);
    // The first call only opens a window.
    if (this.m_windowStart < 0f)
    {
      this.m_windowStart = time;
      this.m_windowSpeed = speed;
    }
    else if (time - this.m_windowStart >= BrakeWindow)
    {
      // The change over the window, in m/s each second, is negative while slowing. With a top
      // speed of 12, a fall from 12 to 11.6 in 0.25 s gives -1.6. That starts braking, since 12 is
      // at least 10.8 (90 percent) and -1.6 is below -1.2.
      float change = (speed - this.m_windowSpeed) / (time - this.m_windowStart);
      if (!this.m_braking && this.m_windowSpeed >= maxSpeed * SparkFrom && change < -SparkBrake)
      {
        this.m_braking = true;
        this.m_soundPlayed = false;
        this.m_lastFall = time;
        this.m_brakeSince = time;
        RailPlugin.Log.LogInfo(string.Format("rail sparks: {0} brakes from {1:0.0} m/s, {2:0.0} m/s each second", this.name, this.m_windowSpeed, -change));
      }
      else if (this.m_braking && change < -0.6f)
      {
        this.m_lastFall = time;
      }
      else
      {
        // Speeding up faster than 1.2 ends braking, but only after the least second.
        if (this.m_braking && change > SparkBrake && time - this.m_brakeSince >= BrakeLeast)
          this.EndBraking(speed, "speeds up again");
      }
      this.m_windowStart = time;
      this.m_windowSpeed = speed;
    }
    // Both later ends also wait that least second: standing below 2 m/s, or no fall for 1.5
    // seconds.
    bool lasted = time - this.m_brakeSince >= BrakeLeast;
    if (this.m_braking & lasted && speed < SparkEnd)
      this.EndBraking(speed, "stands");
    else if (this.m_braking & lasted && time - this.m_lastFall > BrakeStill)
      this.EndBraking(speed, "no longer slows");
    if (!this.m_braking)
      return;
    // Wagons not loaded on this client are skipped and get no sparks from her.
    foreach (ZDOID wagonId in Train.WagonIds(zdo))
    {
      ZDO wagon = ZDOMan.instance.GetZDO(wagonId);
      ZNetView wagonView = wagon != null ? ZNetScene.instance.FindInstance(wagon) : null;
      if (wagonView == null)
        continue;
      wagonView.GetComponent<RailMotion>()?.Hold(this.m_strength);
    }
  }

  private void EndBraking(float speed, string why)
  {
    this.m_braking = false;
    RailPlugin.Log.LogInfo(string.Format("rail sparks: {0} ends at {1:0.0} m/s, it {2}", this.name, speed, why));
  }

  /// <summary>Sparks the rail under every axle, on both sides, while the train brakes.</summary>
  private void Sparks(float dt)
  {
    if (this.m_sparks == null || dt <= 0f)
      return;
    // Only the locomotive decides. A wagon ends braking by itself once Hold stops coming.
    if (this.m_nview != null && this.m_nview.IsValid() && this.m_nview.GetZDO().GetPrefab() == Train.LocomotiveHash)
      this.Braking();
    else if (this.m_braking && Time.time > this.m_heldUntil)
      this.m_braking = false;
    this.BrakeSound(dt);
    // The BrakeSparks setting gates only the particles; the sound is handled above. Bursts come at
    // most every 0.05 seconds.
    if (!(this.m_braking & Settings.BrakeSparks) || Time.time < this.m_nextSpark)
      return;
    this.m_nextSpark = Time.time + SparkEvery;
    // Particles per burst scale with strength: 0.5 gives 3, full strength 6, and zero strength
    // none.
    int count = Mathf.CeilToInt(this.m_strength * 6f);
    for (int index = 0; index < this.m_axles.Length; ++index)
    {
      float radius = index < this.m_radii.Length ? this.m_radii[index] : WheelRadius;
      // The axle's point moved down by its radius, where the wheel meets the rail.
      Vector3 position = this.transform.TransformPoint(this.m_axles[index].localPosition) - this.transform.up * radius;
      // One burst on each rail, 0.7 to either side of her middle.
      foreach (float side in new float[2]{ -RailFromMiddle, RailFromMiddle })
      {
        ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams()
        {
          position = position + this.transform.right * side,
          applyShapeToPosition = false,
          velocity = this.transform.forward * this.m_way * Random.Range(2f, 8f) + this.transform.up * Random.Range(0.8f, 3.5f) + this.transform.right * side * Random.Range(0.3f, 2.5f)
        };
        this.m_sparks.Emit(emitParams, count);
      }
    }
  }

  /// <summary>Turns both sounds to the speed. The engine is heard only while the locomotive is fired.</summary>
  private void Sound()
  {
    // Pitch reaches its top share at 10 m/s.
    float share = Mathf.Clamp01(this.m_speed / 10f);
    if (this.m_wheels != null)
    {
      // The wheels reach full volume at 3 m/s.
      this.m_wheels.SetVolumeModifier(Mathf.Clamp01(this.m_speed / 3f));
      this.m_wheels.SetPitchModifier(Mathf.Lerp(0.55f, 0.8f, share));
    }
    if (!(this.m_engine != null))
      return;
    bool fired = this.m_nview != null && this.m_nview.IsValid() && Train.Fired(this.m_nview.GetZDO());
    // The engine runs from 0.3 to full volume while fired and is silent otherwise; its pitch
    // follows the speed in both cases.
    this.m_engine.SetVolumeModifier(fired ? Mathf.Lerp(0.3f, 1f, share) : 0.0f);
    this.m_engine.SetPitchModifier(Mathf.Lerp(0.75f, 1.2f, share));
  }
}
