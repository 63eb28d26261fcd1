using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: a link to the documentation page of the component.
    /// </summary>
    public class DocLinkerAttribute : PropertyAttribute
    {
        public string Url { get; }

        public DocLinkerAttribute(string url)
        {
            Url = url;
        }
    }
}
