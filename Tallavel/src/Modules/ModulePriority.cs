/*
 * Attribute carrying a float priority; the constants mark 0 as low and 100 as high, but nothing
 * here enforces that range.
 */
using System;

namespace Tallavel.Modules
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class ModulePriority : Attribute
    {
        public const float PRIORITY_LOW = 0.0f;
        public const float PRIORITY_HIGH = 100.0f;
        public float Priority { get; private set; }

        public ModulePriority(float priority)
        {
            this.Priority = priority;
        }
    }
}
