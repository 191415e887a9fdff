using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TamarackIsland
{
    /// <summary>
    /// The mouth of a fireplace: logs are put on by clicking it with one held.
    /// </summary>
    public sealed class TowerFireplaceMouth : GoPointerButton
    {
        public TowerFireplace fire;
        private float _next;

        public override void Start()
        {
            base.Start();
        }

        private void Update()
        {
            // Refreshes ten times a second while looked at, once a second otherwise.
            if (Time.time < _next) return;
            _next = Time.time + (isLookedAt ? 0.1f : 1f);

            try
            {
                // A held item counts only while this is looked at with a pointer on it.
                PickupableItem held = isLookedAt && pointedAtBy != null ? pointedAtBy.GetHeldItem() : null;
                if (fire != null) description = fire.LookText(held);
                // The game's hover-hint is left blank.
                lookText = "";
            }
            catch (Exception) { }
        }

        public override bool OnItemClick(PickupableItem heldItem)
        {
            try
            {
                // With no fireplace the click is refused.
                return fire != null && fire.TryAddLog(heldItem);
            }
            catch (Exception e)
            {
                // A failure is logged and the click is reported as not handled.
                TowerFireplace.Warn("a click with '" + (heldItem != null ? heldItem.name : "nothing") + "' - " + e.Message);
                return false;
            }
        }
    }
}
