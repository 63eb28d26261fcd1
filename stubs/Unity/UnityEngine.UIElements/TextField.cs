// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField()
        {
            SetValueWithoutNotify("");
        }

        public ITextEdition textEdition => this;

        string ITextEdition.placeholder { get; set; }
    }
}
