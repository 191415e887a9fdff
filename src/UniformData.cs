/*
 * Builds one static table of named parts, filled once when the class's static fields are
 * initialized. Twenty-one entries are built directly from a name, two vectors and a true flag. The
 * next eighteen come from Blank, which takes a name, a source part name, a name prefix and the
 * bones the piece binds to. For six pieces, the epaulettes, the buckle, the two coat fronts and
 * the neckerchief, both the source name and the prefix are null.
 */
using UnityEngine;

namespace TamarackIsland
{
    internal static partial class UniformData
    {
        // The bones the game's torso rides (of the rig's, CaptainData.BoneNames), set before Parts.
        static readonly string[] TorsoBones = { "Spine_01", "Spine_02", "Spine_03", "Neck", "Clavicle_L", "Clavicle_R" };

        /// <summary>
        /// Readonly fixes only the array reference, so code can still replace single elements at
        /// runtime. The left and right arm entries mirror each other on x, 2.6 and -2.6. Along each
        /// arm, z steps from -4.0 to -9.8 to -14.1, which gives gaps of 5.8 and then 4.3. Each _001
        /// entry repeats both vectors of the entry above it. Blank's last argument can be an array
        /// or loose bone names, so it is a params string array. All four coats pass the same
        /// TorsoBones array.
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
            // The uniforms' copies (each made from the game part it takes over) and pieces: placeholders of missing art.
            Blank("captain coat", "Chr_Torso_Male_04", "Chr_Torso_", TorsoBones),
            Blank("lieutenant coat", "Chr_Torso_Male_04", "Chr_Torso_", TorsoBones),
            Blank("soldier coat", "Chr_Torso_Male_04", "Chr_Torso_", TorsoBones),
            Blank("sailor jacket", "Chr_Torso_Male_04", "Chr_Torso_", TorsoBones),
            Blank("plain upper sleeve R", "Chr_ArmUpperRight_Male_20", "Chr_ArmUpperRight_", "Shoulder_R"),
            Blank("plain upper sleeve L", "Chr_ArmUpperLeft_Male_20", "Chr_ArmUpperLeft_", "Shoulder_L"),
            Blank("plain lower sleeve R", "Chr_ArmLowerRight_Male_18", "Chr_ArmLowerRight_", "Elbow_R", "Hand_R"),
            Blank("plain lower sleeve L", "Chr_ArmLowerLeft_Male_18", "Chr_ArmLowerLeft_", "Elbow_L", "Hand_L"),
            Blank("white cuff R", "Chr_ArmLowerRight_Male_18", "Chr_ArmLowerRight_", "Elbow_R", "Hand_R"),
            Blank("white cuff L", "Chr_ArmLowerLeft_Male_18", "Chr_ArmLowerLeft_", "Elbow_L", "Hand_L"),
            Blank("sailor leg R", "Chr_LegRight_Male_19", "Chr_LegRight_", "UpperLeg_R", "LowerLeg_R"),
            Blank("sailor leg L", "Chr_LegLeft_Male_19", "Chr_LegLeft_", "UpperLeg_L", "LowerLeg_L"),
            Blank("epaulette R", null, null, "Shoulder_Attachment_R"),
            Blank("epaulette L", null, null, "Shoulder_Attachment_L"),
            Blank("front buckle", null, null, "Spine_02"),
            Blank("lieutenant coat front", null, null, "Spine_02", "Spine_03"),
            Blank("soldier coat front", null, null, "Spine_02", "Spine_03"),
            Blank("neckerchief", null, null, "Neck", "Spine_03"),
        };
    }
}
