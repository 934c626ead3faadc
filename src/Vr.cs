/*
 * Finds the VR mod's types and members by name through reflection, once, when first needed. Look
 * fills every handle, leaves it null when its type or member is missing, and logs which features
 * are unavailable. Headset and Controls gate the rest: the ray methods fall back to the game
 * camera, and HandHeights reports no hands. Riding keeps the given hover. Without a headset, Show
 * lets a canvas display as it is; Show and Hide add and remove canvases in the mod's GUI list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    /// <summary>Reaches into the VR mod, when it is loaded, for the headset, its rays, hands and GUI canvases.</summary>
    internal static class Vr
    {
        /// <summary>
        /// This is the key looked up in the loaded plugin table; without it no handle is filled.
        /// </summary>
        private const string Id = "org.bepinex.plugins.valheimvrmod";

        /// <summary>
        /// Set before the plugin check, so the lookup runs only once even when the mod is not
        /// loaded.
        /// </summary>
        private static bool looked;
        private static MethodInfo nonVrPlayer;
        private static MethodInfo useVrControls;
        private static MethodInfo addGuiCanvas;
        private static FieldInfo vrgui;
        private static FieldInfo guiCanvases;
        private static FieldInfo leftHover;
        private static PropertyInfo vrRig;
        private static PropertyInfo placeFrom;
        private static PropertyInfo placeDir;
        private static PropertyInfo rightPointer;
        private static PropertyInfo leftPointer;
        private static PropertyInfo rayFrom;
        private static PropertyInfo rayTurn;
        private static PropertyInfo rightHand;
        private static PropertyInfo leftHand;
        private static PropertyInfo handTransform;
        private static PropertyInfo vrControls;
        private static MethodInfo leftStick;

        private static void Look()
        {
            if (looked)
                return;
            looked = true;
            if (!Chainloader.PluginInfos.ContainsKey(Id))
                return;

            Type config = AccessTools.TypeByName("ValheimVRMod.Utilities.VHVRConfig");
            Type gui = AccessTools.TypeByName("ValheimVRMod.VRCore.UI.VRGUI");
            Type player = AccessTools.TypeByName("ValheimVRMod.VRCore.VRPlayer");
            Type placeRay = AccessTools.TypeByName("ValheimVRMod.VRCore.UI.PlaceModeRayVectorProvider");
            Type handPatches = AccessTools.TypeByName("ValheimVRMod.Patches.HandBasedInteractionPatches");
            Type controls = AccessTools.TypeByName("ValheimVRMod.VRCore.UI.VRControls");

            nonVrPlayer = config != null ? AccessTools.Method(config, "NonVrPlayer") : null;
            useVrControls = config != null ? AccessTools.Method(config, "UseVrControls") : null;
            addGuiCanvas = gui != null ? AccessTools.Method(gui, "addGuiCanvas") : null;
            vrgui = gui != null ? AccessTools.Field(gui, "instance") : null;
            guiCanvases = gui != null ? AccessTools.Field(gui, "_guiCanvases") : null;
            vrRig = player != null ? AccessTools.Property(player, "instance") : null;
            placeFrom = placeRay != null ? AccessTools.Property(placeRay, "startingPosition") : null;
            placeDir = placeRay != null ? AccessTools.Property(placeRay, "rayDirection") : null;
            rightPointer = player != null ? AccessTools.Property(player, "rightPointer") : null;
            leftPointer = player != null ? AccessTools.Property(player, "leftPointer") : null;
            leftHover = handPatches != null ? AccessTools.Field(handPatches, "leftHover") : null;
            // The pointer's ray members are looked up on the declared type of the right pointer
            // property, and are used for both pointers.
            rayFrom = rightPointer != null ? AccessTools.Property(rightPointer.PropertyType, "rayStartingPosition") : null;
            rayTurn = rightPointer != null ? AccessTools.Property(rightPointer.PropertyType, "rayDirection") : null;
            rightHand = player != null ? AccessTools.Property(player, "rightHand") : null;
            leftHand = player != null ? AccessTools.Property(player, "leftHand") : null;
            // Likewise the transform property of the right hand's type is read for both hands.
            handTransform = rightHand != null ? AccessTools.Property(rightHand.PropertyType, "transform") : null;
            vrControls = controls != null ? AccessTools.Property(controls, "instance") : null;
            leftStick = controls != null ? AccessTools.Method(controls, "GetJoyLeftStickInput") : null;

            // One log line lists each feature group with a missing handle. For example, ", no
            // stick" appears when either the controls instance or the stick method is absent.
            RailPlugin.Log.LogInfo("rail vr: VHVR found"
                + (nonVrPlayer == null || vrRig == null ? ", no headset check" : "")
                + (addGuiCanvas == null ? ", no GUI list" : "")
                + (placeFrom == null || placeDir == null ? ", no build ray" : "")
                + (rayFrom == null || rayTurn == null || leftHover == null ? ", no hand rays" : "")
                + (leftHand == null || handTransform == null ? ", no hands" : "")
                + (vrControls == null || leftStick == null ? ", no stick" : ""));
        }

        public static bool Headset
        {
            get
            {
                // Every public member reaches Look first, either directly or through Headset.
                Look();
                // True only when the mod's config says the player is not a non-VR player and its
                // player instance is a live GameObject; any missing handle gives false.
                return nonVrPlayer != null && vrRig != null
                    && !(bool)nonVrPlayer.Invoke(null, null)
                    && vrRig.GetValue(null, null) as GameObject != null;
            }
        }

        public static bool Controls =>
            Headset && useVrControls != null && (bool)useVrControls.Invoke(null, null);

        public static Ray PlaceRay()
        {
            // Without a headset or the build ray properties, the ray runs from the game camera
            // along its forward axis.
            if (Headset && placeFrom != null && placeDir != null)
                return new Ray((Vector3)placeFrom.GetValue(null, null), (Vector3)placeDir.GetValue(null, null));
            Transform camera = GameCamera.instance.transform;
            return new Ray(camera.position, camera.forward);
        }

        public static Ray UseRay()
        {
            // The right pointer is read only when VR controls are on and its ray members are
            // known; a null pointer also falls back to the camera ray.
            object pointer = Controls && rayFrom != null && rayTurn != null ? rightPointer?.GetValue(null, null) : null;
            if (pointer != null)
                return new Ray((Vector3)rayFrom.GetValue(pointer, null), (Quaternion)rayTurn.GetValue(pointer, null) * Vector3.forward);
            Transform camera = GameCamera.instance.transform;
            return new Ray(camera.position, camera.forward);
        }

        public static bool HasHands => Controls;

        public static bool HandHeights(Player player, out float right, out float left)
        {
            right = 0f;
            left = 0f;
            if (!Controls || rightHand == null || leftHand == null || handTransform == null)
                return false;
            object rightObject = rightHand.GetValue(null, null);
            object leftObject = leftHand.GetValue(null, null);
            if (rightObject == null || leftObject == null)
                return false;
            // Heights are in the player's local space, so they are measured up from the player's
            // origin whatever its world height or tilt.
            right = player.transform.InverseTransformPoint(((Transform)handTransform.GetValue(rightObject, null)).position).y;
            left = player.transform.InverseTransformPoint(((Transform)handTransform.GetValue(leftObject, null)).position).y;
            return true;
        }

        public static GameObject LeftHover
        {
            get
            {
                Look();
                // Reads and writes a static field of the mod's hand patches. When the field is
                // missing, the getter gives null and the setter does nothing.
                return leftHover?.GetValue(null) as GameObject;
            }
            set
            {
                Look();
                leftHover?.SetValue(null, value);
            }
        }

        /// <summary>On a flatbed deck, the collider the hand's ray meets first, past the player's own body.</summary>
        public static GameObject Riding(Player player, GameObject hover, bool left)
        {
            Look();
            // Only a hover on a flatbed deck is refined; anything else, or a missing pointer,
            // returns the hover unchanged.
            if (hover == null || hover.GetComponent<FlatbedDeck>() == null || rayFrom == null || rayTurn == null)
                return hover;
            PropertyInfo pointerProperty = left ? leftPointer : rightPointer;
            object pointer = pointerProperty?.GetValue(null, null);
            if (pointer == null)
                return hover;

            Vector3 from = (Vector3)rayFrom.GetValue(pointer, null);
            Vector3 direction = (Quaternion)rayTurn.GetValue(pointer, null) * Vector3.forward;
            // Hits are sorted nearest first because RaycastAll returns them in no set order, and
            // hits on the player's own rigidbody are skipped.
            foreach (RaycastHit hit in Physics.RaycastAll(from, direction, 50f, player.m_interactMask).OrderBy(h => h.distance))
            {
                Rigidbody body = hit.collider.attachedRigidbody;
                if (body != null && body.gameObject == player.gameObject)
                    continue;
                // The first other hit decides: when its rigidbody is the hovered deck, the exact
                // collider is returned; otherwise the original hover is.
                return body != null && body.gameObject == hover ? hit.collider.gameObject : hover;
            }
            return hover;
        }

        public static bool Show(Canvas canvas)
        {
            // Without a headset the canvas needs nothing from the mod.
            if (!Headset)
                return true;
            if (canvas == null || addGuiCanvas == null)
                return false;
            // Every child is moved to the UI layer before the canvas is handed to the mod.
            int ui = LayerMask.NameToLayer("UI");
            foreach (Transform part in canvas.GetComponentsInChildren<Transform>(true))
                part.gameObject.layer = ui;
            try
            {
                // Only a boxed true counts as taken. A failed call, wrapped by reflection, is
                // logged and treated as not taken.
                return addGuiCanvas.Invoke(null, new object[] { canvas }) is bool taken && taken;
            }
            catch (Exception e) when (e is TargetInvocationException || e is ArgumentException)
            {
                RailPlugin.Log.LogWarning("rail vr: VHVR did not take the canvas " + canvas.name + ": " + e.Message);
                return false;
            }
        }

        public static void Hide(Canvas canvas)
        {
            Look();
            if (canvas == null || vrgui == null || guiCanvases == null)
                return;
            object instance = vrgui.GetValue(null);
            // Removes the canvas straight from the mod's own list; a missing list, or one of
            // another type, is left alone.
            if (instance != null)
                (guiCanvases.GetValue(instance) as List<Canvas>)?.Remove(canvas);
        }
    }
}
