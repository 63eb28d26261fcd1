// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System.Globalization;

namespace UnityEngine.UIElements
{
    public class UxmlIntAttributeDescription
    {
        public string name { get; set; }
        public int defaultValue { get; set; }

        /// <summary>
        /// Only the attribute called name is looked up; Unity also tries the description's obsolete
        /// names.
        /// </summary>
        public int GetValueFromBag(IUxmlAttributes bag, CreationContext cc) =>
            bag.TryGetAttributeValue(name, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v
                : defaultValue;
    }
}
