// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // Internal in the engine: the attributes of one element of a UXML file.
    public class UxmlAsset : IUxmlAttributes
    {
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        public void SetAttribute(string name, string value) => attributes[name] = value;

        public bool TryGetAttributeValue(string attributeName, out string value) => attributes.TryGetValue(attributeName, out value);
    }
}
