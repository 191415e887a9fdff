using System;
using UnityEngine;

namespace AlveLia
{
    // Re-applies the texture look once per frame.
    internal sealed class TextureLookRunner : MonoBehaviour
    {
        private int _faults;

        private void Update()
        {
            // Only the first few failures are logged.
            try { TextureLook.Tick(); } catch (Exception e)
            {
                // The count is compared before incrementing, so the first three failures are
                // logged.
                if (_faults++ < 3) Debug.LogWarning("Texture look: " + e.Message);
            }
        }
    }
}
