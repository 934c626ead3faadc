using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Belvodex.Pieces;

namespace Belvodex;

public class RailLocomotive : MonoBehaviour, Hoverable, Interactable
{
  /// <summary>
  /// Lit while the locomotive holds coal, and always under free coal, even with an empty tender.
  /// </summary>
  public GameObject[] m_glows = [];

  private ZNetView m_nview = null!;

  /// <summary>
  /// Starts at -1, which no real coal count matches, so the first frame always applies the tender
  /// and the glows.
  /// </summary>
  private int m_shownCoal = -1;
  public const float CoalEmpty = 2.24f;
  public const float CoalFull = 2.68f;
  public const float CoalBin = -1.25f;

  public Transform m_coal = null!;  // a shovelful of coal in the tender, just hidden when it's empty

  private const float LeverTilt = 25f; // how far it tips when you move it
  private const float LeverSpeed = 120f;  // how fast it tips

  public Transform m_lever = null!;  // the reverser, tips with the switch
  private float m_leverAngle = 0f;

  public Transform m_speedLever = null!;  // the accelerator, tips when you open the throttle
  private float m_speedLeverAngle = 0f;

  public Transform m_whistleLever = null!;  // the whistle valve
  public ParticleSystem m_whistleSteam = null!;  // steam out of the nozzle, only while the whistle is blowing
  private Coroutine? m_blowing;
  private const float WhistleTilt = 35f;

  public Transform[] m_gauges = [];
  /// <summary>
  /// One stored angle per gauge; ShowGauges leaves every needle still unless there are exactly two
  /// gauges.
  /// </summary>
  private readonly float[] m_gaugeAngles = [120f, 120f];
  private const float GaugeSpeed = 180f;

  private TextMeshProUGUI? m_board;  // the destination sign on the cab wall
  private Transform? m_chimney;  // the funnel, smoke comes out of this
  private float m_nextPuff;

  private void Awake()
  {
    m_nview = GetComponent<ZNetView>();
  }

  private void Start()
  {
    Trophy.Add(gameObject, m_nview);
  }

  public ZDOID Id => m_nview.GetZDO().m_uid;

  private void ShowGauges(ZDO zdo)
  {
    // Two readings follow, the load share and the speed share, each clamped to 0..1 before it
    // becomes a needle angle.
    if (m_gauges.Length != m_gaugeAngles.Length)
      return;
    float[] shown =
    {
      Heavy.Share(zdo),
      Mathf.Abs(zdo.GetFloat("bf_speed")) / Train.TopSpeed,
    };
    for (int i = 0; i < m_gauges.Length; ++i)
    {
      // Needles ease toward the reading at 180 degrees a second, so a sudden change sweeps instead
      // of snapping.
      float want = Mathf.Lerp(LeverSpeed, -LeverSpeed, Mathf.Clamp01(shown[i]));
      m_gaugeAngles[i] = Mathf.MoveTowards(m_gaugeAngles[i], want, GaugeSpeed * Time.deltaTime);
      m_gauges[i].localRotation = Quaternion.Euler(0, 0, m_gaugeAngles[i]);
    }
  }

  // pull the whistle cord, a jet of steam and the valve's down for as long as it's held
  public void Blow(float seconds)
  {
    // A new blow cancels the running one without its ending, so the valve stays tilted and the new
    // run resets it.
    if (m_blowing is not null)
      StopCoroutine(m_blowing);
    // Clamped to between 0.3 and 10 seconds.
    m_blowing = StartCoroutine(Blowing(Mathf.Clamp(seconds, 0.3f, 10f)));
  }

  private IEnumerator Blowing(float seconds)
  {
    if (m_whistleLever != null)
      m_whistleLever.localRotation = Quaternion.Euler(WhistleTilt, 0, 0);
    float until = Time.time + seconds;
    float next = 0;
    while (Time.time < until)
    {
      if (m_whistleSteam != null && Time.time >= next)
      {
        // A burst every 0.06 s, independent of frame rate.
        next = Time.time + 0.06f;
        // Runs from 1 at the start to 0 at the end, so bursts shrink from 3 particles to 1 as the
        // whistle dies away.
        float left = (until - Time.time) / seconds;
        int burst = Mathf.RoundToInt(Mathf.Lerp(1, 3, left));
        for (int i = 0; i < burst; ++i)
        {
          ParticleSystem.EmitParams emit = new()
          {
            position = m_whistleSteam.transform.position,
            applyShapeToPosition = false,
            velocity = transform.up * Random.Range(1.2f, 2f) + Random.insideUnitSphere * 0.25f,
          };
          m_whistleSteam.Emit(emit, 1);
        }
      }
      yield return null;
    }
    if (m_whistleLever != null)
      m_whistleLever.localRotation = Quaternion.identity;
    m_blowing = null;
  }

  private void ShowTrip(ZDO zdo)
  {
    if (m_lever != null)
    {
      // The sign of bf_switch picks the direction; a switch of 1 tips the reverser to -25 degrees,
      // reached in about 0.2 s.
      float want = -zdo.GetInt("bf_switch") * LeverTilt;
      m_leverAngle = Mathf.MoveTowards(m_leverAngle, want, LeverSpeed * Time.deltaTime);
      m_lever.localRotation = Quaternion.Euler(0, 0, m_leverAngle);
    }

    if (m_speedLever != null)
    {
      // Each gear adds 25 degrees, so gear 2 sits at 50 degrees.
      float want = zdo.GetInt("bf_gear") * LeverTilt;
      m_speedLeverAngle = Mathf.MoveTowards(m_speedLeverAngle, want, LeverSpeed * Time.deltaTime);
      m_speedLever.localRotation = Quaternion.Euler(m_speedLeverAngle, 0, 0);
    }

    // Repeats every frame until a text under a canvas named "name board" turns up; when it does,
    // the other texts are fitted once.
    if (m_board == null)
    {
      TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true);
      m_board = texts.FirstOrDefault(text => text.GetComponentInParent<Canvas>(true)?.name == "name board");
      foreach (TextMeshProUGUI text in texts.Where(text => text != m_board))
        Fit(text, text.text);
    }
    string dest = zdo.GetString("bf_dest");
    // Skipped while the board already shows the destination.
    if (m_board != null && m_board.text != dest)
      Fit(m_board, dest);
  }

  // the tender only has coal in it while the locomotive has coal in it, and a shovelful more as it gets fuller
  private void ShowCoal(int coal)
  {
    // Runs only when the count changes.
    if (coal == m_shownCoal)
      return;
    m_shownCoal = coal;
    foreach (GameObject glow in m_glows)
      if (glow != null)
        glow.SetActive(coal > 0 || Settings.FreeCoal);

    if (m_coal != null)
    {
      m_coal.gameObject.SetActive(coal > 0);
      // Cast to float so the share is fractional; half of MaxCoal puts the pile at 2.46, between
      // 2.24 and 2.68.
      float level = Mathf.Lerp(CoalEmpty, CoalFull, (float) coal / Train.MaxCoal);
      m_coal.localPosition = new Vector3(0, level, CoalBin);
    }
  }

  private void Update()
  {
    if (m_nview.IsValid())
    {
      ShowCoal(m_nview.GetZDO().GetInt("bf_coal"));
      ShowTrip(m_nview.GetZDO());
      ShowGauges(m_nview.GetZDO());
    }
    // Smoke is made on each client for its own player, and not at all before that player exists.
    if (SmokePuff == null || !m_nview.IsValid() || Player.m_localPlayer == null)
      return;
    if (m_chimney == null)
      m_chimney = transform.Find("smoke");
    ZDO zdo = m_nview.GetZDO();
    if (m_chimney == null || !Train.Fired(zdo) || Time.time < m_nextPuff)
      return;
    // Beyond 64 m nothing is spawned, and the next check waits a second.
    if (Vector3.Distance(Player.m_localPlayer.transform.position, m_chimney.position) > 64f)
    {
      m_nextPuff = Time.time + 1f;  // nobody near, skip it rather than queueing it for later
      return;
    }
    float speed = Mathf.Abs(zdo.GetFloat("bf_speed"));
    // fast train, quick puffs like a little galloping rhythm
    m_nextPuff = Time.time + (speed < 0.3f ? 1.4f : Mathf.Clamp(1.8f / speed, 0.15f, 1.4f));
    // Over 100 puffs, the oldest fades before another is added.
    if (Smoke.GetTotalSmoke() > 100)
      Smoke.FadeOldest();
    GameObject puff = Instantiate(SmokePuff, m_chimney.position, Random.rotation);
    Smoke steam = puff.GetComponent<Smoke>();
    if (steam != null)
      steam.m_ttl = Mathf.Min(steam.m_ttl, 6f);
    Rigidbody body = puff.GetComponent<Rigidbody>();
    if (body != null)
      body.linearVelocity = Vector3.up * (1.5f + speed * 0.25f) + Random.insideUnitSphere * 0.3f;
  }

  public string GetHoverText()
  {
    if (!m_nview.IsValid())
      return "";
    ZDO zdo = m_nview.GetZDO();
    // Moving outranks having a driver; a driver id of 0 counts as nobody driving.
    string state = Text.Pack(
        zdo.GetBool("bf_moving") ? "state_on_its_way" :
        zdo.GetLong("bf_driver") != 0 ? "state_driven" : "state_waiting");
    string works = Text.Get("hover_locomotive", ("state", state), ("fuel", Fuel.Name), ("coal", zdo.GetInt("bf_coal")), ("most", Train.MaxCoal),
        ("wagons", Train.WagonIds(zdo).Count), ("max", Train.MaxWagons));
    return works + "\n" + Text.Get("action_stations");
  }

  public string GetHoverName()
  {
    return Text.Get("piece_locomotive");
  }

  public float GetHoverOffset()
  {
    return 0f;
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    // Holding the key does not keep asking the server for the list.
    if (hold || !m_nview.IsValid())
      return false;
    OpenMenu(user);
    return true;
  }

  // the stations list lives on the server, the panel is filled in when it answers
  public void OpenMenu(Humanoid user)
  {
    // Before the settings arrive the player is told to wait and nothing is sent.
    if (!RailPlugin.InSync)
    {
      Network.TellWaiting(user);
      return;
    }
    ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_list", Id);
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    return false;
  }
}
