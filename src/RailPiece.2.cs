/*
 * Harmony patches on WearNTear that make rail pieces immune to damage and change how support is
 * worked out around track and stations. The damage prefix skips the game's damage handler for any
 * object with a RailPiece. A station piece that is not a sign takes the best support of track
 * within 3 units and replaces the game's own support update. Supporting non-rail pieces near a
 * station may gain support from platforms they overlap. Supporting track pieces get fixed material
 * values built on TrackLoss.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
	// Marks a rail piece: it takes no damage and does not draw support from station platforms.
	public class RailPiece : MonoBehaviour
	{
		// Support lost per unit of distance along the track.
		public const float TrackLoss = 0.04f;

		// A train runs through hits, so a shove never splinters the track.
		[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
		private static class NoHits
		{
			private static bool Prefix(WearNTear __instance)
			{
				// Returning false skips the original RPC_Damage, so only pieces without a
				// RailPiece take the hit.
				return __instance.GetComponent<RailPiece>() == null;
			}
		}

		// A station leans on whatever track is near it and takes the best support found there.
		[HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
		private static class StationOnTrack
		{
			private static bool Prefix(WearNTear __instance)
			{
				// The timing wraps Run, so its cost is counted under Health.Part.Support.
				long begin = Health.Begin();
				bool run = Run(__instance);
				Health.End(Health.Part.Support, begin);
				return run;
			}

			private static bool Run(WearNTear __instance)
			{
				Station station = __instance.GetComponent<Station>();
				// True hands non-stations, signs and pieces without a valid view back to the
				// game's own update.
				if (station == null || station.m_sign || __instance.m_nview == null || !__instance.m_nview.IsValid())
				{
					return true;
				}

				// -1 stays only if no track with a WearNTear was hit, and then the game's update
				// runs instead.
				float linked = -1f;
				foreach (Collider collider in Physics.OverlapSphere(__instance.transform.position, 3f))
				{
					RailTrack track = collider.GetComponentInParent<RailTrack>();
					WearNTear piece = track != null ? track.GetComponent<WearNTear>() : null;
					if (piece != null)
					{
						linked = Mathf.Max(linked, piece.GetSupport());
					}
				}
				if (linked < 0f)
				{
					return true;
				}

				// The station takes the track's support with no distance loss, capped at 100:
				// track at 80 gives 80.
				float support = Mathf.Min(linked, 100f);
				// The ZDO is written only when the value changes.
				if (!__instance.m_support.Equals(support))
				{
					__instance.m_support = support;
					__instance.m_nview.GetZDO().Set(ZDOVars.s_support, support);
				}

				return false;
			}
		}

		// A piece built near a station draws support from the station platforms it touches.
		[HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
		private static class OnStation
		{
			/// <summary>
			/// Compared squared against the distance from the centre of mass to each station ZDO.
			/// </summary>
			private const float Near = 16f;

			private static void Postfix(WearNTear __instance)
			{
				if (!__instance.m_supports || __instance.m_nview == null || !__instance.m_nview.IsValid() ||
					!__instance.m_nview.IsOwner() || __instance.m_bounds == null || __instance.GetComponent<RailPiece>() != null)
				{
					return;
				}

				float maxSupport, minSupport, horizontalLoss, verticalLoss;
				__instance.GetMaterialProperties(out maxSupport, out minSupport, out horizontalLoss, out verticalLoss);
				if (__instance.m_support >= maxSupport)
				{
					return;
				}

				Vector3 com = __instance.GetCOM();
				// Checking station ZDOs first avoids the physics queries when no station is near.
				if (!Scan.Stations.Any(station => station.GetPrefab() == Station.Hash && (station.GetPosition() - com).sqrMagnitude < Near * Near))
				{
					return;
				}

				float support = __instance.m_support;
				foreach (WearNTear.BoundData bound in __instance.m_bounds)
				{
					// The static buffer holds 128 colliders, and hits beyond that are dropped.
					int count = Physics.OverlapBoxNonAlloc(bound.m_pos, bound.m_size, found, bound.m_rot, WearNTear.s_rayMask);
					for (int i = 0; i < count; i++)
					{
						Collider collider = found[i];
						Station platform = collider.isTrigger ? null : collider.GetComponentInParent<Station>();
						if (platform == null || platform.m_sign)
						{
							continue;
						}

						WearNTear other = collider.GetComponentInParent<WearNTear>();
						if (other == null || other == __instance)
						{
							continue;
						}

						float otherSupport = other.GetSupport();
						// The 0.1 makes even touching colliders lose some support: otherSupport
						// 50, horizontalLoss 0.2, distance 2.0+0.1 gives 50 - 0.2*2.1*50 = 29.
						float distance = Vector3.Distance(com, collider.ClosestPoint(com)) + 0.1f;
						support = Mathf.Max(support, otherSupport - horizontalLoss * distance * otherSupport);
					}
				}

				// Support is only ever raised here, never lowered.
				support = Mathf.Min(support, maxSupport);
				if (support > __instance.m_support)
				{
					__instance.m_support = support;
					__instance.m_nview.GetZDO().Set(ZDOVars.s_support, support);
				}
			}

			private static readonly Collider[] found = new Collider[128];
		}

		// Track is strong and loses little support along its length.
		[HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
		private static class StrongTrack
		{
			private static void Postfix(WearNTear __instance, ref float maxSupport, ref float minSupport,
				ref float horizontalLoss, ref float verticalLoss)
			{
				if (!__instance.m_supports || __instance.GetComponent<RailTrack>() == null)
				{
					return;
				}

				// These replace whatever the material gave, for supporting track only.
				maxSupport = 100f;
				minSupport = 10f;
				horizontalLoss = TrackLoss;
				verticalLoss = TrackLoss;
			}
		}
	}
}
