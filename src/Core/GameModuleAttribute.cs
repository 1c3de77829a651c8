/*
 * Marks a class, not inherited by subclasses, with an integer Order.
 */
using System;

namespace HeadPoper.Core
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class GameModuleAttribute : Attribute
    {
        public int Order { get; set; }
    }
}
