using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the field is shown only while the named member is true.
    /// </summary>
    public class ShowIfAttribute : PropertyAttribute
    {
        public string MemberName { get; }

        public ShowIfAttribute(string memberName)
        {
            MemberName = memberName;
        }
    }
}
