using UnityEngine;
namespace Belvodex
{
    public static class Trophy
    {
        private const string Vanilla = "itemstand";
        // the knob on the locomotive's head that the stand sits on, and the box round it
        private static readonly Vector3 Knob = new Vector3(0, 3.18f, 2.02f);
        private static readonly Vector3 KnobBox = new Vector3(0.4f, 0.4f, 0.16f);

        /// <summary>
        /// A stand on the locomotive's head for a trophy: a copy of the game's own item stand, kept
        /// on the locomotive's ZNetView, that gives up what it holds when the locomotive breaks.
        /// </summary>
        public static void Add(GameObject locomotive, ZNetView view)
        {
            ItemStand vanilla = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(Vanilla)?.GetComponent<ItemStand>();
            if (vanilla == null || view == null || !view.IsValid())
            {
                if (vanilla == null) RailPlugin.Log.LogWarning("rail: the game has no itemstand, the locomotive gets no trophy stand");
                return;
            }
            GameObject stand = new GameObject("trophy") { layer = locomotive.layer };
            // Built inactive, so ItemStand's Awake waits until the fields below, the net view
            // included, are set.
            stand.SetActive(false);
            stand.transform.SetParent(locomotive.transform, false);
            stand.transform.localPosition = Knob;
            stand.AddComponent<BoxCollider>().size = KnobBox;
            Transform attach = new GameObject("attach").transform;
            attach.SetParent(stand.transform, false);
            if (vanilla.m_attachOther != null)
            {
                // The vanilla attach point's position and rotation relative to its stand, copied
                // onto this one.
                Matrix4x4 relative = vanilla.transform.worldToLocalMatrix * vanilla.m_attachOther.localToWorldMatrix;
                attach.localPosition = relative.GetColumn(3);
                attach.localRotation = relative.rotation;
            }
            Transform drop = new GameObject("drop").transform;
            drop.SetParent(stand.transform, false);
            drop.localPosition = new Vector3(0, 0, 0.6f);
            ItemStand fresh = stand.AddComponent<ItemStand>();
            // The stand keeps what it holds in the locomotive's ZDO and has no ZNetView of its
            // own.
            fresh.m_netViewOverride = view;
            fresh.m_attachOther = attach;
            fresh.m_dropSpawnPoint = drop;
            fresh.m_name = vanilla.m_name;
            fresh.m_canBeRemoved = vanilla.m_canBeRemoved;
            fresh.m_autoAttach = vanilla.m_autoAttach;
            fresh.m_orientationType = vanilla.m_orientationType;
            fresh.m_hoverOffset = vanilla.m_hoverOffset;
            fresh.m_supportedTypes = vanilla.m_supportedTypes;
            fresh.m_unsupportedItems = vanilla.m_unsupportedItems;
            fresh.m_supportedItems = vanilla.m_supportedItems;
            fresh.m_effects = vanilla.m_effects;
            fresh.m_destroyEffects = vanilla.m_destroyEffects;
            stand.SetActive(true);
            // the locomotive breaking drops what the stand holds
            WearNTear core = locomotive.GetComponent<WearNTear>();
            if (core != null) core.m_onDestroyed += fresh.OnDestroyed;
        }
    }
}
