using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the field is editable only while the named member is true.
    /// </summary>
    public class EnableIfAttribute : PropertyAttribute
    {
        public string MemberName { get; }

        public EnableIfAttribute(string memberName)
        {
            MemberName = memberName;
        }
    }
}
