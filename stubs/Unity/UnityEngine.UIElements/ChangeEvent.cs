// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }

        protected override void Init()
        {
            base.Init();
            previousValue = default;
            newValue = default;
        }
    }
}
