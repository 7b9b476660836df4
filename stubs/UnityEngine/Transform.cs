// A stand-in for the Unity engine's Transform: a place in the scene
// hierarchy, with only the members the game calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Object
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();

        // Setting the parent moves the transform to the end of the new
        // parent's children.
        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null)
                {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (value != null)
                {
                    value.children.Add(this);
                }
            }
        }

        public Vector3 localPosition { get; set; }

        // The index among the parent's children; 0 for a root.
        public int GetSiblingIndex()
        {
            return parentTransform != null ? parentTransform.children.IndexOf(this) : 0;
        }
    }
}
