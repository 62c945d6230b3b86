using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Viltrumite
{
    /// Gives the model a ChildLocator like the commando's. Every named child that has
    /// a transform gets an anchor on the matching bone of this model, so whatever looks
    /// a child up by name finds it where the commando would have it.
    public static class Rig
    {
        /// <summary>
        /// Copies the commando's ChildLocator entries onto this model, each anchored on the
        /// matching bone.
        /// </summary>
        public static void BorrowCommandoRig(Transform model, Transform commando)
        {
            var cl = commando.GetComponent<ChildLocator>();
            // The pairs sit in a non-public field, read here and written into this model's locator
            // at the end.
            var f = typeof(ChildLocator).GetField("transformPairs",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var pairs = (ChildLocator.NameTransformPair[])f.GetValue(cl);

            var bones = new Dictionary<string, Transform>();
            // The first transform found with a given name wins, and later duplicates are ignored.
            // Inactive children and the root itself are included.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;

            // Ratio of head heights between the two models; 1.2 when either head is missing.
            Transform ch = cl.FindChild("Head");
            // For example, a head 1.8 above this root against 1.5 on the commando gives 1.2. The
            // 0.01 floor avoids dividing by zero or by a tiny height.
            float scale = ch && bones.TryGetValue("head", out Transform head)
                ? model.InverseTransformPoint(head.position).y / Mathf.Max(0.01f, commando.InverseTransformPoint(ch.position).y)
                : 1.2f;

            var list = new List<ChildLocator.NameTransformPair>();
            foreach (var p in pairs)
            {
                // Children without a transform get no entry in the new locator.
                if (!p.transform) continue;
                string bone = Bone(p.name);
                // An unmapped name, or a bone this model lacks, anchors on the root.
                Transform parent = bone != null && bones.TryGetValue(bone, out Transform t) ? t : model;
                var anchor = new GameObject("anchor_" + p.name).transform;
                anchor.SetParent(parent, false);
                // The anchor sits on the bone's origin, not at the commando child's offset.
                anchor.localPosition = Vector3.zero;
                // Keep the commando's rotation relative to the body root.
                anchor.rotation = model.rotation * (Quaternion.Inverse(commando.rotation) * p.transform.rotation);
                // Same world scale as the commando's child, times the head height ratio.
                float world = model.lossyScale.x * (p.transform.lossyScale.x / commando.lossyScale.x) * scale;
                // Dividing by the parent's world scale makes the anchor's world scale come out as
                // computed. For example, world 1.2 under a parent of 0.01 gives local 120.
                anchor.localScale = Vector3.one * (world / Mathf.Max(0.00001f, parent.lossyScale.x));
                list.Add(new ChildLocator.NameTransformPair { name = p.name, transform = anchor });
            }

            var locator = model.GetComponent<ChildLocator>();
            if (!locator) locator = model.gameObject.AddComponent<ChildLocator>();
            // Replaces any pairs an existing locator already had.
            f.SetValue(locator, list.ToArray());
        }

        /// The bone of this model that a commando child name maps to; null for the root.
        static string Bone(string name)
        {
            string n = name.ToLowerInvariant();
            // Right when the name ends in "r" or contains "right". Every other name, including one
            // with no side, gets "_l".
            string side = n.EndsWith("r") || n.Contains("right") ? "_r" : "_l";
            if (n == "base" || n == "root") return null;
            // Checks run in order and the first match wins.
            if (n.Contains("head")) return "head";
            if (n.Contains("hand") || n.Contains("gun") || n.Contains("muzzle")) return "hand" + side;
            if (n.Contains("lowerarm") || n.Contains("forearm")) return "lowerarm" + side;
            if (n.Contains("upperarm") || n.Contains("shoulder")) return "upperarm" + side;
            if (n.Contains("thigh")) return "thigh" + side;
            if (n.Contains("calf") || n.Contains("shin")) return "calf" + side;
            if (n.Contains("foot") || n.Contains("toe")) return "foot" + side;
            if (n.Contains("stomach")) return "spine_02";
            if (n.Contains("pelvis") || n.Contains("hip")) return "pelvis";
            if (n.Contains("neck")) return "neck_01";
            return "spine_04"; // chest, weapons, effect anchors: whatever else is there
        }
    }
}
