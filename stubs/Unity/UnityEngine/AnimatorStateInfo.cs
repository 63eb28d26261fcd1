// Stand-in for UnityEngine.AnimatorStateInfo (Unity engine): the state an Animator layer is in.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        private readonly string _name;

        internal AnimatorStateInfo(string name)
        {
            _name = name;
        }

        // Either the state's name or its full path ("Layer.State") matches, as Unity.
        public bool IsName(string name) => _name != null && (name == _name || name.EndsWith("." + _name) || _name.EndsWith("." + name));
    }
}
