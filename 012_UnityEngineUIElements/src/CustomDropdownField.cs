using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace UnityEngine.UIElements
{
    public class CustomDropdownField : DropdownField
    {
        public List<string> Choices { get; } = new List<string>();
        public Action onOpen;
        public Action onClose;
        public int MenuHeight { get; set; } = 800;

        private readonly Label _text;        // our private “value” label
        private string _value;

        private const string   InnerContainerClass = "unity-base-dropdown__container-inner";
        private const string   MenuRootClass       = "unity-base-dropdown";

        public string Value
        {
            get => _value;
            set
            {
                // Equal values return early, so reselecting the current choice sends no
                // ChangeEvent. Null shows as an empty label.
                if (_value == value) return;
                _value = value;
                _text.text = _value ?? "";

                // fire change event so bindings still work
                using var evt = ChangeEvent<string>.GetPooled(null, _value);
                evt.target = this;
                SendEvent(evt);
            }
        }

        public CustomDropdownField() : base()
        {
            AddToClassList("custom-dropdown");

            // build our own inline text label
            _text = new Label();
            _text.AddToClassList("custom-dropdown__text");
            Add(_text);

            // open on a single PointerDown
            RegisterCallback<PointerDownEvent>(OnPointerDown);
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            // With no choices the press does nothing and still propagates, because StopPropagation
            // is only reached below.
            if (Choices.Count == 0) return;

            // 1) build a GenericDropdownMenu with one item per choice
            var menu = new GenericDropdownMenu();
            // A new menu is built on every press, so onOpen and onClose are read at the moment
            // they fire, not when the field is set up.
            menu.onOpen  += () => onOpen?.Invoke();
            menu.onClose += () => onClose?.Invoke();
            foreach (var choice in Choices)
            {
                // Each item's callback sets its own captured string, and an item shows as checked
                // only when it equals Value when the menu opens.
                var captured = choice;
                menu.AddItem(
                    captured,
                    captured == Value,
                    () => Value = captured
                );
            }

            // 2) find the panel root so we can Q() later
            var root = this.GetRootVisualContainer();

            // 3) drop it down, anchored to the field
            menu.DropDown(this.worldBound, this, true);

            // 4) after Unity finishes creating the menu this frame, override its max-height
            schedule.Execute(() =>
            {
                // grab the two-container menu root
                var tempRoots = root
                    .Query<VisualElement>(null, MenuRootClass)
                    .ToList();
                // Runs on a later scheduler tick, after DropDown has added the menu to the panel;
                // before that the query would find nothing to clamp. Finding no menu root simply
                // skips the clamp.
                if (tempRoots == null || tempRoots.Count == 0)
                    return;

                // its the last added
                var menuRoot = tempRoots[tempRoots.Count - 1];

                // grab the inner “clamping” container
                var inner = menuRoot.Q(null, InnerContainerClass);
                if (inner != null)
                {
                    // only touch max-height  you can still position it however you like
                    inner.style.maxHeight = MenuHeight;
                }
            });

            // 5) stop the PointerDown from propagating further
            evt.StopPropagation();
        }

        public new class UxmlFactory : UxmlFactory<CustomDropdownField, UxmlTraits> { }

        /// <summary>
        /// Derives from VisualElement.UxmlTraits, so the only attribute read here is menu-height.
        /// </summary>
        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            /// <summary>
            /// The layout default of 400 differs from the 800 that code gets; an element built from
            /// a layout file without menu-height ends up at 400.
            /// </summary>
            readonly UxmlIntAttributeDescription menuHeight =
                new UxmlIntAttributeDescription
                {
                    name = "menu-height",
                    defaultValue = 400
                };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                ((CustomDropdownField)ve).MenuHeight =
                    menuHeight.GetValueFromBag(bag, cc);
            }
        }
    }
}
