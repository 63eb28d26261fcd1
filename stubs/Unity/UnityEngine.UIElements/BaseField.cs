// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BaseField<TValueType> : VisualElement
    {
        private TValueType current;

        // A new value sends a ChangeEvent from the field; the same value sends nothing.
        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value))
                    return;
                var previous = current;
                SetValueWithoutNotify(value);
                using var evt = ChangeEvent<TValueType>.GetPooled(previous, current);
                evt.target = this;
                SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => current = newValue;
    }
}
