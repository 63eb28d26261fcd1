// Stand-in for UnityEngine.WWWForm (Unity engine): the fields and files of a form post.
using System.Collections.Generic;

namespace UnityEngine
{
    public class WWWForm
    {
        /// <summary>
        /// Fields and files are kept as raw tuples in call order, while Unity's WWWForm encodes
        /// them into a form body.
        /// </summary>
        internal readonly List<(string name, string value)> fields = new List<(string, string)>();
        internal readonly List<(string name, byte[] data, string fileName, string mimeType)> files = new List<(string, byte[], string, string)>();

        public void AddField(string fieldName, string value) => fields.Add((fieldName, value));

        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) =>
            files.Add((fieldName, contents, fileName, mimeType));
    }
}
