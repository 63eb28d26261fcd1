// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public class UxmlFactory<TCreatedType, TTraits>
        where TCreatedType : VisualElement, new()
        where TTraits : VisualElement.UxmlTraits, new()
    {
        private readonly TTraits traits = new TTraits();

        public virtual VisualElement Create(IUxmlAttributes bag, CreationContext cc)
        {
            var ve = new TCreatedType();
            traits.Init(ve, bag, cc);
            return ve;
        }
    }
}
