// The game's heavy blunt weapons and the player's body rig for the slam and Cyclone skills (stand-in for the game's prefab data).
using UnityEngine;

namespace Host;

public static partial class HostWorld
{
    static partial void AddPrefabsSlams()
    {
        // The Iron Sledge's blow: one area of 3 m radius centred 1.5 m ahead, struck into the ground.
        Attack slam = FindPrefab("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        slam.m_attackRange = 1.5f;
        slam.m_attackRayWidth = 3f;
        slam.m_attackStamina = 22f;
        // The Iron Sword's blade model, shown in the hand.
        GameObject blade = FindPrefab("SwordIron").transform.Find("attach").gameObject;
        blade.AddComponent<MeshFilter>().sharedMesh = Quad("sword", 0.05f, 1.2f);
        blade.AddComponent<MeshRenderer>();
    }

    /// <summary>The player's humanoid body: a skinned mesh on a Visual rig whose right hand holds the weapon.</summary>
    private static void AddPlayerRig(GameObject player)
    {
        Transform visual = new GameObject("Visual").transform;
        visual.SetParent(player.transform, false);
        // The animator ZSyncAnimation gave the prefab when it was made becomes the humanoid one.
        Animator animator = player.GetComponent<Animator>() ?? player.AddComponent<Animator>();
        Transform Bone(string name, Transform parent, Vector3 at, HumanBodyBones? human = null)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            if (human is { } id) animator.SetBoneTransform(id, bone);
            return bone;
        }
        Transform hips = Bone("Hips", visual, new Vector3(0f, 1f, 0f), HumanBodyBones.Hips);
        Transform chest = Bone("Chest", Bone("Spine", hips, new Vector3(0f, 0.2f, 0f), HumanBodyBones.Spine), new Vector3(0f, 0.25f, 0f), HumanBodyBones.Chest);
        Transform upper = Bone("RightArm", chest, new Vector3(0.2f, 0.2f, 0f), HumanBodyBones.RightUpperArm);
        Transform hand = Bone("RightHand", Bone("RightForeArm", upper, new Vector3(0.3f, 0f, 0f), HumanBodyBones.RightLowerArm), new Vector3(0.25f, 0f, 0f), HumanBodyBones.RightHand);
        var body = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(visual, false);
        body.sharedMesh = Quad("body", 0.4f, 1.8f);
        body.bones = [hips, chest, upper, hand];
        body.rootBone = hips;
        player.GetComponent<VisEquipment>().m_rightHand = hand;
        player.GetComponent<Character>().m_visual = visual.gameObject;
    }

    private static Mesh Quad(string name, float width, float height) => new()
    {
        name = name,
        vertices = [new(-width / 2f, 0f, 0f), new(width / 2f, 0f, 0f), new(width / 2f, height, 0f), new(-width / 2f, height, 0f)],
        triangles = [0, 2, 1, 0, 3, 2],
    };
}
