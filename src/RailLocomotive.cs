/*
 * Draws a locomotive from the values in its ZDO and opens the station menu for players who may use
 * it. Update reads the coal count, switch, gear, destination, load and speed each frame and eases
 * the levers, needles, coal pile, fire glows and name board toward them, then puffs chimney smoke
 * while the train is fired. Blow runs the whistle as a coroutine, and starting a new blow stops
 * the one before it. Interact checks the owner's bar list and then asks the server for the menu,
 * but only once syncing has finished.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Belvodex
{
    /// <summary>
    /// The locomotive piece: it shows its coal, levers, gauges, whistle and smoke,
    /// and opens the station menu for whoever may use it.
    /// </summary>
    public class RailLocomotive : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView m_nview;
        /// <summary>
        /// Local heights of the coal pile in the tender, from the empty to the full position, and
        /// the fixed depth the pile sits at.
        /// </summary>
        public const float CoalEmpty = 2.24f;
        public const float CoalFull = 2.68f;
        public const float CoalBin = -1.25f;
        public Transform m_coal;

        // The two levers at the cab - turned to the switch and to the gear
        private const float LeverTilt = 25f;
        /// <summary>
        /// Degrees per second that a lever turns toward its target; ShowGauges also uses it as the
        /// needle's end stop, so a needle sweeps from +120 to -120 degrees.
        /// </summary>
        private const float LeverSpeed = 120f;
        public Transform m_lever;
        private float m_leverAngle;
        public Transform m_speedLever;
        private float m_speedLeverAngle;

        // The whistle's lever and the steam it blows
        public Transform m_whistleLever;
        public ParticleSystem m_whistleSteam;
        private Coroutine m_blowing;
        private const float WhistleTilt = 35f;

        // The needle gauges turn with what they show, against a stop at each end
        private const float GaugeSpeed = 180f;

        // The name board shows where the train is headed
        private TMPro.TextMeshProUGUI m_board;

        // The fire glows while there is coal, or while coal is free
        public GameObject[] m_glows = new GameObject[0];
        /// <summary>
        /// Starts at -1, which no coal count equals, so the first Update always draws the coal and
        /// the fire.
        /// </summary>
        private int m_shownCoal = -1;
        public Transform[] m_gauges = new Transform[0];
        /// <summary>
        /// One angle per gauge, starting at the +120 empty stop; ShowGauges does nothing unless
        /// exactly two gauge transforms are set.
        /// </summary>
        private readonly float[] m_gaugeAngles = { 120f, 120f };

        // The smoke from the chimney - more puffs the faster the train goes, one every
        // 1.4 seconds while it stands, none when it is not fired
        private Transform m_chimney;
        private float m_nextPuff;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Upgrade requests can only be handled where the view has a ZDO.
            Trophy.Add(gameObject, m_nview);
            // Every locomotive takes upgrade requests
            if (m_nview != null && m_nview.IsValid())
                Upgrades.Register(m_nview);
        }

        public ZDOID Id => m_nview.GetZDO().m_uid;

        /// <summary>The load and the speed turn the two dial gauges</summary>
        private void ShowGauges(ZDO zdo)
        {
            if (m_gauges.Length != m_gaugeAngles.Length)
                return;

            // The load share and the speed as a fraction of top speed; for example, a speed of -6
            // with a top speed of 12 reads 0.5, because reversing counts the same as going
            // forward.
            var shown = new[] { Heavy.Share(zdo), Mathf.Abs(zdo.GetFloat("bf_speed")) / Train.TopSpeedOf(zdo) };
            for (int i = 0; i < m_gauges.Length; i++)
            {
                // The stop to the left is empty, the one to the right is full
                float target = Mathf.Lerp(LeverSpeed, -LeverSpeed, Mathf.Clamp01(shown[i]));
                // Fractions are clamped, so a value of 0.5 puts the needle at 0 degrees, and it
                // moves at no more than 180 degrees a second.
                m_gaugeAngles[i] = Mathf.MoveTowards(m_gaugeAngles[i], target, GaugeSpeed * Time.deltaTime);
                m_gauges[i].localRotation = Quaternion.Euler(0f, 0f, m_gaugeAngles[i]);
            }
        }

        /// <summary>
        /// Blows the whistle for a few seconds - the lever tilts and steam puffs out.
        /// </summary>
        public void Blow(float seconds)
        {
            // Stopping the old run leaves the lever tilted, but the new run tilts it again and
            // straightens it when it ends.
            if (m_blowing != null)
                StopCoroutine(m_blowing);
            // The length is held between 0.3 and 10 seconds, so Blow(0) still gives a short toot.
            m_blowing = StartCoroutine(Blowing(Mathf.Clamp(seconds, .3f, 10f)));
        }

        private IEnumerator Blowing(float seconds)
        {
            if (m_whistleLever != null)
                m_whistleLever.localRotation = Quaternion.Euler(WhistleTilt, 0f, 0f);

            // Setting next to 0 makes the first puff come on the first frame.
            float until = Time.time + seconds;
            float next = 0f;
            while (Time.time < until)
            {
                if (m_whistleSteam != null && Time.time >= next)
                {
                    next = Time.time + .06f;
                    // Three puffs at a time at first, down to one by the end
                    float left = (until - Time.time) / seconds;
                    // left falls from 1 to 0, so the count rounds to 3 at first, to 2 in the
                    // middle and to 1 near the end, with a batch every 0.06 seconds.
                    for (int puffs = Mathf.RoundToInt(Mathf.Lerp(1f, 3f, left)), n = 0; n < puffs; n++)
                    {
                        var puff = new ParticleSystem.EmitParams
                        {
                            position = m_whistleSteam.transform.position,
                            applyShapeToPosition = false,
                            velocity = transform.up * UnityEngine.Random.Range(1.2f, 2f) + UnityEngine.Random.insideUnitSphere * .25f
                        };
                        m_whistleSteam.Emit(puff, 1);
                    }
                }
                // Waits one frame, so puffs follow the frame rate but never come faster than the
                // 0.06 second gap.
                yield return null;
            }

            if (m_whistleLever != null)
                m_whistleLever.localRotation = Quaternion.identity;
            // Cleared so a later Blow does not stop a run that has already finished.
            m_blowing = null;
        }

        /// <summary>
        /// The cab shows the switch, the gear and where the train is headed.
        /// </summary>
        private void ShowTrip(ZDO zdo)
        {
            if (m_lever != null)
            {
                // The switch lever leans to the side the switch is set to
                float target = -zdo.GetInt("bf_switch") * LeverTilt;
                // A switch value of 1 gives -25 degrees, -1 gives +25, and the lever needs about
                // 0.2 seconds to swing that far from upright.
                m_leverAngle = Mathf.MoveTowards(m_leverAngle, target, LeverSpeed * Time.deltaTime);
                m_lever.localRotation = Quaternion.Euler(0f, 0f, m_leverAngle);
            }
            if (m_speedLever != null)
            {
                // The gear, -1, 0 or 1
                float target = zdo.GetInt("bf_gear") * LeverTilt;
                // The gear lever tilts about its X axis, while the switch lever tilts about its Z
                // axis.
                m_speedLeverAngle = Mathf.MoveTowards(m_speedLeverAngle, target, LeverSpeed * Time.deltaTime);
                m_speedLever.localRotation = Quaternion.Euler(m_speedLeverAngle, 0f, 0f);
            }
            // The children are searched again on every frame until a text under a canvas named
            // "name board" is found.
            if (m_board == null)
            {
                // Every other text is fit once; the name board is fit again whenever
                // the destination changes
                var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
                m_board = texts.FirstOrDefault(text => text.GetComponentInParent<Canvas>(true)?.name == "name board");
                foreach (TextMeshProUGUI tag in texts)
                    if (tag != m_board)
                        Pieces.Fit(tag, tag.text);
            }
            // The board is refitted only when its text differs from bf_dest, so a destination that
            // stays the same costs nothing per frame.
            string destination = zdo.GetString("bf_dest");
            if (m_board != null && m_board.text != destination)
                Pieces.Fit(m_board, destination);
        }

        private void ShowCoal(int coal)
        {
            // The glows and the pile are redrawn only when the coal count changes.
            if (coal == m_shownCoal)
                return;
            m_shownCoal = coal;

            // With free coal the fire glows even when the tender is empty.
            foreach (var fire in m_glows)
                if (fire != null)
                    fire.SetActive(coal > 0 || Settings.FreeCoal);
            if (m_coal != null)
            {
                m_coal.gameObject.SetActive(coal > 0);
                // Lerp clamps its fraction, so more coal than the box holds still sits at full
                // height; with room for 50, a count of 25 puts the pile at 2.46.
                float height = Mathf.Lerp(CoalEmpty, CoalFull, (float)coal / Upgrades.MaxCoal(m_nview.IsValid() ? m_nview.GetZDO() : null));
                m_coal.localPosition = new Vector3(0f, height, CoalBin);
            }
        }

        private void Update()
        {
            // The parts are only drawn while the view has a ZDO.
            if (m_nview.IsValid())
            {
                ShowCoal(m_nview.GetZDO().GetInt("bf_coal"));
                ShowTrip(m_nview.GetZDO());
                ShowGauges(m_nview.GetZDO());
            }
            // Smoke is drawn only on a client with a local player and a smoke prefab.
            if (Pieces.SmokePuff == null || !m_nview.IsValid() || Player.m_localPlayer == null)
                return;

            if (m_chimney == null)
                m_chimney = transform.Find("smoke");
            ZDO zdo = m_nview.GetZDO();
            // The chimney is looked up by name until it is found, and a locomotive that is not
            // fired never puffs.
            if (m_chimney == null || !Train.Fired(zdo) || Time.time < m_nextPuff)
                return;

            // Too far away to be seen - look again in a second
            if (Vector3.Distance(Player.m_localPlayer.transform.position, m_chimney.position) > 64f)
            {
                m_nextPuff = Time.time + 1f;
                return;
            }

            float speed = Mathf.Abs(zdo.GetFloat("bf_speed"));
            // Below 0.3 a puff comes every 1.4 seconds; otherwise the gap is 1.8 divided by the
            // speed, so a speed of 6 gives 0.3 seconds and a speed of 20 is held at 0.15.
            m_nextPuff = Time.time + (speed < .3f ? 1.4f : Mathf.Clamp(1.8f / speed, .15f, 1.4f));
            // Keep the game's count of smoke at no more than 100
            if (Smoke.GetTotalSmoke() > 100)
                Smoke.FadeOldest();

            // Each puff gets a random rotation.
            GameObject drawn = Object.Instantiate(Pieces.SmokePuff, m_chimney.position, UnityEngine.Random.rotation);
            var smoke = drawn.GetComponent<Smoke>();
            // Puffs live for no more than six seconds.
            if (smoke != null)
                smoke.m_ttl = Mathf.Min(smoke.m_ttl, 6f);
            // Faster trains throw the smoke higher: at a speed of 6 it rises at 3 units a second,
            // plus up to 0.3 of random drift.
            var body = drawn.GetComponent<Rigidbody>();
            if (body != null)
                body.linearVelocity = Vector3.up * (1.5f + speed * .25f) + UnityEngine.Random.insideUnitSphere * .3f;
        }

        public string GetHoverText()
        {
            if (!m_nview.IsValid())
                return "";

            ZDO zdo = m_nview.GetZDO();
            // Moving wins over driven; a driver id of 0 means nobody is driving.
            string state = Text.Pack(zdo.GetBool("bf_moving") ? "state_on_its_way" : zdo.GetLong("bf_driver") != 0 ? "state_driven" : "state_waiting");
            return Text.Get("hover_locomotive", ("state", state), ("fuel", Fuel.Name),
                       ("coal", zdo.GetInt("bf_coal")), ("most", Upgrades.MaxCoal(zdo)), ("wagons", Train.WagonIds(zdo).Count), ("max", Upgrades.MaxWagons(zdo)))
                   + "\n" + Text.Get("action_stations");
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
            // A held key gives false, which leaves the interaction unhandled; a barred user gives
            // true without opening a menu.
            if (hold || !m_nview.IsValid())
                return false;
            // Someone the owner has barred gets no menu
            if (Owners.Refuses(user, m_nview.GetZDO()))
                return true;
            OpenMenu(user);
            return true;
        }

        /// <summary>
        /// Asks the server for the station menu - while things are still arriving it
        /// says so instead.
        /// </summary>
        public void OpenMenu(Humanoid user)
        {
            // The request carries this locomotive's id to the server, which answers with the list.
            if (RailPlugin.InSync)
                ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_list", Id);
            else
                Network.TellWaiting(user);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
