/*
 * Holds a static, ordered table of nineteen name strings.
 */
namespace TamarackIsland;

internal static partial class CaptainData
{
    /// <summary>
    /// Readonly only blocks replacing the array; its entries stay writable.
    /// </summary>
    internal static readonly string[] BoneNames =
    {
        "Hips", "Spine_01", "Spine_02", "Spine_03", "Neck",
        "Clavicle_L", "Shoulder_L", "Clavicle_R", "Shoulder_R",
        "Elbow_R", "Elbow_L", "Hand_R", "Hand_L",
        "Shoulder_Attachment_R", "Shoulder_Attachment_L",
        "UpperLeg_R", "LowerLeg_R", "UpperLeg_L", "LowerLeg_L"
    };
}
