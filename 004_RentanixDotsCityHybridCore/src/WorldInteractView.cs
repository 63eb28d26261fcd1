/*
 * World-space button: SetWorldButton places it and stores its click action and text. Each frame, a
 * left mouse press through the main camera is tested against it.
 */
using System;
using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A button standing in the world: a mouse click whose ray passes within clickRadius of it
    /// presses it.
    /// </summary>
    public class WorldInteractView : MonoBehaviour
    {
        [SerializeField] private float clickRadius = 1.5f;

        private Action onClick;

        public string Text { get; private set; }

        public void SetWorldButton(Vector3 position, Action onClick, string text)
        {
            SetPosition(position);
            this.onClick = onClick;
            Text = text;
        }

        public void SetPosition(Vector3 position)
        {
            transform.position = position;
        }

        private void Update()
        {
            // Nothing happens before an action is set, without a press, or when there is no main
            // camera.
            if (onClick == null || !InputExtension.GetMouseButtonDown(0) || Camera.main == null)
            {
                return;
            }

            var ray = Camera.main.ScreenPointToRay(InputExtension.GetMousePosition());

            // The cross product of the unit ray direction and the offset to the button gives the
            // button's distance from the ray's line; for example, a button 1 m off the ray is
            // pressed with radius 1.5. Points behind the camera count too, and each view tests the
            // click on its own.
            if (Vector3.Cross(ray.direction.normalized, transform.position - ray.origin).magnitude <= clickRadius)
            {
                onClick();
            }
        }
    }
}
