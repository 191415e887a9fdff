/*
 * Each LateUpdate hands a distant light's renderer to the plugin's FarLightApply, with its anchor
 * point in world space and a night factor. The factor is 0 when night is 0.05 or less, or when
 * indoorsOff is set and the player is indoors. With no anchor, the renderer is hidden.
 */
using System;
using UnityEngine;
namespace TamarackIsland {
internal sealed class FarLight : MonoBehaviour
{
    private void LateUpdate()
    {
        try
        {
            float night = MartelloTowerPlugin.FarNight();
            if (anchor == null)
            {
                if (rend != null) rend.enabled = false;
                return;
            }
            bool lit = night > 0.05f && (!indoorsOff || !GameState.indoors);
            MartelloTowerPlugin.FarLightApply(transform, rend, mat, col, anchor.TransformPoint(anchorAt), baseScale, baseDiam, minDeg, near0, near1, pull, lit ? night : 0f);
        }
        catch (Exception) { }
    }

    private void OnDestroy()
    {
        if (mat != null) Destroy(mat);
    }

    internal Transform anchor;
    internal Vector3 anchorAt;
    internal float baseDiam = 1f;
    internal float minDeg = 0.45f;
    internal float near0 = 25f;
    internal float near1 = 60f;
    internal float pull = 1.2f;
    internal Renderer rend;
    internal Material mat;
    internal Color col;
    internal Vector3 baseScale;
    internal bool indoorsOff;
}
}
