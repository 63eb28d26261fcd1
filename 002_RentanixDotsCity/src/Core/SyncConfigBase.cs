/*
 * Base for sync config components, which share one static, lazily cached SubScene found on the
 * GameObject named EntitySubScene.
 */
using Rentanix.Attributes;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class SyncConfigBase : MonoBehaviourBase
    {
        private static SubScene subScene;

        public static SubScene SubScene
        {
            get
            {
                // Unity's null check also treats a destroyed SubScene as null, so the lookup runs
                // again until one is found.
                if (subScene == null)
                {
                    var subSceneGo = GameObject.Find("EntitySubScene");

                    if (subSceneGo != null)
                    {
                        subScene = subSceneGo.GetComponent<SubScene>();
                    }
                }

                return subScene;
            }
        }

        /// <summary>
        /// AutoSync and Sync are virtual no-ops by default.
        /// </summary>
        protected virtual bool AutoSync => false;

        public virtual void Sync()
        {
        }
    }
}
