using UnityEngine;

namespace TamarackIsland
{
    internal static partial class UniformData
    {
        /// <summary>
        /// Entries run trunk, head, arms, legs, then pcap, and the table is built once when the
        /// class is first initialized. readonly fixes only the array reference, so elements can
        /// still be replaced. All offsets share one frame, with z negative toward the head and
        /// hands and positive toward the feet. For example, pLeftForearm sits 5.8 past
        /// pLeftUpperArm (-9.8 vs -4.0). Each _001 entry repeats its upper-leg values exactly, and
        /// pcap shares pHead's x and z but sits 0.8 higher in y.
        /// </summary>
        internal static readonly Part[] Parts = new[]
        {
            new Part("pHips", new Vector3(0f, 0.0000f, 0f),      new Vector3(7f, 8f, 13f),    true),
            new Part("pSpine", new Vector3(0f, 0.0000f, -2.0000f), new Vector3(9f, 7f, 12f),    true),
            new Part("pChest", new Vector3(0f, 0.0000f, -4.0000f), new Vector3(10f, 9f, 14f),   true),
            new Part("pUpperChest", new Vector3(0f, 0.0000f, -5.0000f), new Vector3(11f, 8f, 8f),    true),
            new Part("pNeck", new Vector3(0f, 0.0000f, -6.1000f), new Vector3(3f, 3f, 2f),    true),
            new Part("pHead", new Vector3(0f, 2.2000f, -6.1000f), new Vector3(7f, 6f, 6f),    true),
            new Part("pLeftUpperArm", new Vector3(2.6000f, 1.3000f, -4.0000f), new Vector3(4f, 4f, 9f),    true),
            new Part("pLeftForearm", new Vector3(2.6000f, 1.3000f, -9.8000f), new Vector3(3f, 3f, 9f),    true),
            new Part("pLeftHand", new Vector3(2.6000f, 1.3000f, -14.1000f), new Vector3(3f, 3f, 4f),    true),
            new Part("pRightUpperArm", new Vector3(-2.6000f, 1.3000f, -4.0000f), new Vector3(4f, 4f, 9f),    true),
            new Part("pRightForearm", new Vector3(-2.6000f, 1.3000f, -9.8000f), new Vector3(3f, 3f, 9f),    true),
            new Part("pRightHand", new Vector3(-2.6000f, 1.3000f, -14.1000f), new Vector3(3f, 3f, 4f),    true),
            new Part("pLeftUpperLeg", new Vector3(2.2000f, 0.0000f, 3.3000f), new Vector3(4f, 11f, 4f),    true),
            new Part("pLeftUpperLeg_001", new Vector3(2.2000f, 0.0000f, 3.3000f), new Vector3(4f, 11f, 4f),    true),
            new Part("pLeftLowerLeg", new Vector3(2.2000f, 0.0000f, 7.9000f), new Vector3(5f, 13f, 6f),    true),
            new Part("pLeftFoot", new Vector3(4.0000f, 0.0000f, 11.5000f), new Vector3(3f, 5f, 15f),    true),
            new Part("pRightUpperLeg", new Vector3(-3.2000f, 0.0000f, 3.5000f), new Vector3(4f, 14f, 4f),    true),
            new Part("pRightUpperLeg_001", new Vector3(-3.2000f, 0.0000f, 3.5000f), new Vector3(4f, 14f, 4f),    true),
            new Part("pRightLowerLeg", new Vector3(-3.2000f, 0.0000f, 7.0000f), new Vector3(5f, 13f, 6f),    true),
            new Part("pRightFoot", new Vector3(-3.2000f, 0.0000f, 11.9000f), new Vector3(3f, 5f, 15f),    true),
            new Part("pcap", new Vector3(0f, 3.0000f, -6.1000f), new Vector3(8f, 8f, 7f),    true),
        };
    }
}
