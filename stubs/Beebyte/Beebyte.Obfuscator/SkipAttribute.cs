// Stand-in for Beebyte.Obfuscator (Beebyte Obfuscator asset): the attribute that keeps a type's names; nothing is obfuscated here.
using System;

namespace Beebyte.Obfuscator
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class SkipAttribute : Attribute
    {
    }
}
