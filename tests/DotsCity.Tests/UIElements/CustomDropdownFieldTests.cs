/*
 * Tests CustomDropdownField by sending synthetic pointer events to it under a UIDocument root. The
 * tests check that pressing opens a menu of the field's choices, that picking an item sets the
 * value with a single change event, that the open and close callbacks fire, that the menu height
 * is applied only on the next player-loop tick, and that the UXML factory reads menu-height. Press
 * sends only a pointer down. Click sends a down and then an up, which is what picking an item or
 * dismissing the menu needs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace DotsCity.Tests.UIElements
{
    // The scheduler ticks from the player loop, so these share a collection with other player-loop tests.
    [Collection("PlayerLoop")]
    public class CustomDropdownFieldTests
    {
        /// <summary>
        /// The class name of the open menu, used to find it under the root or to confirm it is
        /// gone.
        /// </summary>
        private const string MenuClass = "unity-base-dropdown";

        /// <summary>
        /// A new GameObject on each call, so every test has its own document root.
        /// </summary>
        private static VisualElement NewRoot() => new GameObject("UI").AddComponent<UIDocument>().rootVisualElement;

        private static void Press(VisualElement e)
        {
            // The pooled events are released by using once they have been sent.
            using var down = PointerDownEvent.GetPooled();
            e.SendEvent(down);
        }

        private static void Click(VisualElement e)
        {
            Press(e);
            using var up = PointerUpEvent.GetPooled();
            e.SendEvent(up);
        }

        private static List<VisualElement> MenuItems(VisualElement root) =>
            root.Query<VisualElement>(className: "unity-base-dropdown__item").ToList();

        [Fact]
        public void PressOpensMenuOfChoicesAndPickSetsValueWithOneChangeEvent()
        {
            var root = NewRoot();
            var field = new CustomDropdownField();
            root.Add(field);
            // With no choices yet, pressing opens no menu.
            Press(field);
            Assert.Null(root.Q(className: MenuClass));

            field.Choices.AddRange(new[] { "Low", "High" });
            field.Value = "Low";
            var changes = new List<string>();
            field.RegisterCallback<ChangeEvent<string>>(e => changes.Add(e.newValue));

            Press(field);
            var items = MenuItems(root);
            Assert.Equal(new[] { "Low", "High" }, items.ConvertAll(i => i.Q<Label>().text));
            // Only the item for the current value is marked checked.
            Assert.True(items[0].pseudoStates.HasFlag(PseudoStates.Checked));
            Assert.False(items[1].pseudoStates.HasFlag(PseudoStates.Checked));

            Click(items[1]);
            Assert.Equal("High", field.Value);
            Assert.Equal("High", field.Q<Label>(className: "custom-dropdown__text").text);
            Assert.Equal(new[] { "High" }, changes);
            Assert.Null(root.Q(className: MenuClass));

            // Picking the item that is already the value raises no further change event.
            Press(field);
            Click(MenuItems(root)[1]);
            Assert.Single(changes);
        }

        [Fact]
        public void OpenAndCloseRaiseCallbacksAndNextTickClampsMenuHeight()
        {
            var root = NewRoot();
            var field = new CustomDropdownField { MenuHeight = 300 };
            field.Choices.Add("A");
            root.Add(field);
            var calls = new List<string>();
            field.onOpen = () => calls.Add("open");
            field.onClose = () => calls.Add("close");

            Press(field);
            var menu = root.Q(className: MenuClass);
            var inner = menu.Q(className: "unity-base-dropdown__container-inner");
            Assert.Equal(new[] { "open" }, calls);
            // When the menu opens, maxHeight is still unset.
            Assert.Equal(StyleKeyword.Null, inner.style.maxHeight.keyword);

            // One player-loop frame runs the scheduled work that sets maxHeight to MenuHeight.
            PlayerLoopHost.RunFrame(0.02f);
            Assert.Equal(300f, inner.style.maxHeight.value.value);

            // Clicking the menu outside its items closes it and raises onClose.
            Click(menu);
            Assert.Equal(new[] { "open", "close" }, calls);
            Assert.Null(root.Q(className: MenuClass));
        }

        [Fact]
        public void UxmlFactoryReadsMenuHeightAnd400WhenAbsent()
        {
            var factory = new CustomDropdownField.UxmlFactory();
            var bag = new UxmlAsset();
            bag.SetAttribute("menu-height", "250");

            // The factory uses 400 when the menu-height attribute is absent.
            Assert.Equal(250, ((CustomDropdownField)factory.Create(bag, default)).MenuHeight);
            Assert.Equal(400, ((CustomDropdownField)factory.Create(new UxmlAsset(), default)).MenuHeight);
        }
    }
}
