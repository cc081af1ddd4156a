// Stand-in for UnityEngine.Animations.ParentConstraint and ConstraintSource (the engine is not here): the constraint
// holds its sources and settings; nothing is animated, so it does not move its object.
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    public partial class ParentConstraint : Behaviour
    {
        private readonly List<ConstraintSource> sources = new List<ConstraintSource>();

        public bool constraintActive { get; set; }

        public int AddSource(ConstraintSource source)
        {
            sources.Add(source);
            return sources.Count - 1;
        }
    }

    public partial struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }
}
